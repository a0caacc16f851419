namespace Welverio.CB.XBRL_Converter.Model
{
	/// <summary>
	/// Value type: a default instance has Message null and Result at the enum's zero value.
	/// </summary>
	internal struct DownloadFromHttpResult
	{
		/// <summary>
		/// Результат загрузки информации с сайта http
		/// </summary>
		internal DownloadFromHttpResultType Result { get; set; }

		/// <summary>
		/// Сообщение по результату загрузки
		/// </summary>
		internal string Message { get; set; }
	}
}
