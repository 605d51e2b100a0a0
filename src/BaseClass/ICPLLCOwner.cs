namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The module that owns a UI list; handed in by the caller.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
