namespace StringTable
{
    /// <summary>
    /// Looks up the plug-in's hidden strings. They are not decoded here: each id gives a marker
    /// made from the id alone.
    /// </summary>
    internal static class StringResources
    {
        internal static string yX1iMCDQ7i(int id)
        {
            return "#" + id;
        }
    }
}
