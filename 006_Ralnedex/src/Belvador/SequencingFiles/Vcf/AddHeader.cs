namespace Belvador.SequencingFiles.Vcf
{
    /// <summary>
    /// How VcfWriter.AddHeaderLine treats a line whose key is already in the header. The key is the
    /// text before the first '=', plus the ID for lines such as ##FILTER=&lt;ID=...&gt;.
    /// </summary>
    public enum AddHeader
    {
        /// <summary>
        /// Always add the line.
        /// </summary>
        Yes,
        /// <summary>
        /// Add the line only when its key is not there yet; an existing line with the same key
        /// but other text is an error.
        /// </summary>
        IfNotExisting,
        /// <summary>
        /// Replace the existing line with the same key, or add the line when there is none.
        /// </summary>
        OverrideIfExisting
    }
}
