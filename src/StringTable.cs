/// <summary>
/// The code's hidden strings. They stay hidden: Get hands back a token made from the id itself, distinct for each
/// id, never the text (see README).
/// </summary>
internal static class StringTable
{
    public static string Get(int id) => "#" + id;
}
