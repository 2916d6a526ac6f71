namespace melriFen
{
	/// <summary>
	/// Wire constants of the discovery protocol's property records, as the value holders read
	/// them.
	/// </summary>
	public static class TALRONOR
	{
		/// <summary>
		/// Value type ids of a property record, the same values as talronorProperty's
		/// DISCOVER_Type* constants.
		/// </summary>
		public static class TypeId
		{
			public const byte Byte = talronorProperty.DISCOVER_TypeByte;
			public const byte Word = talronorProperty.DISCOVER_TypeWord;
			public const byte Dword = talronorProperty.DISCOVER_TypeDword;
			public const byte String = talronorProperty.DISCOVER_TypeString;
			public const byte IPAddress = talronorProperty.DISCOVER_TypeIPAddress;
			public const byte MacAddress = talronorProperty.DISCOVER_TypeMacAddress;
			public const byte Bool = talronorProperty.DISCOVER_TypeBool;
			public const byte Enum = talronorProperty.DISCOVER_TypeEnum;
		}

		/// <summary>
		/// Flag bits of a property record that change how its value is shown.
		/// </summary>
		public static class FieldFlags
		{
			public const byte Hex = talronorProperty.FIELD_FlagHex;
			public const byte BoolButton = talronorProperty.FIELD_FlagButton;
			// The one flag bit talronorProperty leaves free.
			public const byte Color = 0x80;
		}
	}
}
