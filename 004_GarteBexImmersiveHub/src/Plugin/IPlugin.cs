namespace GarteBex.Immersive.Hub.Plugin
{
    /// <summary>
    ///     Abstract definition of an immersive hub plugin.
    ///     A plugin consists of various extensions.
    /// </summary>
    public interface IPlugin
    {
    }
}
