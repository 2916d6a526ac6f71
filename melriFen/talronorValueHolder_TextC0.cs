namespace melriFen
{
	/// <summary>
	/// Text encoding of the strings in the discovery protocol.
	/// </summary>
	public static class talronorValueHolder_TextC0
	{
		/// <summary>
		/// Windows-1252 (ANSI Latin 1), the code page the device strings are written in.
		/// </summary>
		public const int kCp1252_ANSI_LATIN_1 = 1252;
	}
}
