namespace SOLNOTEC.SDK.API
{
    /// <summary>
    /// The owner of a device's lists, handed in by the caller that builds them.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
