namespace GarteBex.Immersive.Hub.Extension
{
    /// <summary>
    ///     Abstraction that defines an immersive hub extension.
    /// </summary>
    public interface IExtension
    {
    }
}
