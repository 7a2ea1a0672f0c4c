// Stand-in for the maker's hidden string table. The published build keeps its log strings
// encoded behind ad.iv(number); this stand-in decodes none of them and only returns the number as
// text, so the calls that log through it run.
#pragma warning disable CS8981 // the table keeps its own lower-case name
public static class ad
{
    public static string iv(int id)
    {
        return id.ToString();
    }
}
