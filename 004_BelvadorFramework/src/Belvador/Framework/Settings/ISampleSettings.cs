namespace Belvador.Framework.Settings
{
    /// <summary>
    /// The sections, settings and data of one sample sheet together.
    /// </summary>
    public interface ISampleSettings : ISections, ISettings, IData
    {
    }
}
