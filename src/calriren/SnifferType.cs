namespace calriren
{
    /// <summary>
    /// What a capture rule does with a response whose address matches: block it, or capture it.
    /// </summary>
    public enum SnifferType
    {
        Capture,
        Block
    }
}
