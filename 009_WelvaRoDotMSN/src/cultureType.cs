namespace WelvaRo.DotMSN
{
	/// <summary>
	/// Available cultures in library
	/// </summary>
	public enum cultureType
	{
		/// <summary>
		/// Values are fixed explicitly; reordering members must keep these numbers.
		/// </summary>
		Francais = 0, English = 1, Spanish = 2
	}
}
