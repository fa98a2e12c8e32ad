/// <summary>
/// Language codes, as LocalizationManager.CurrentLanguage gives them, that chat dates compare with.
/// </summary>
public static class SupportedLanguages
{
	public const string EN = "en";
	public const string ZHCN = "zh-CN";
	public const string ZHTW = "zh-TW";
}
