// Stand-in for the launcher's hidden string table, which is not part of this source. Each GetTextN()
// returns only the marker "[N]"; no text is decoded or restored here.
namespace TextResources;

public static class StringTable
{
    public static string GetText16() => "[16]";
    public static string GetText24() => "[24]";
    public static string GetText100() => "[100]";
    public static string GetText101() => "[101]";
    public static string GetText102() => "[102]";
    public static string GetText147() => "[147]";
    public static string GetText150() => "[150]";
    public static string GetText151() => "[151]";
    public static string GetText152() => "[152]";
    public static string GetText155() => "[155]";
}
