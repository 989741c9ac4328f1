namespace jallaTia.Web.HtmlFixer.StyleSheets {
	/// <summary>
	/// Options deciding which style properties are kept
	/// </summary>
	public struct StyleSheetProcessOptions {
		/// <summary>
		/// Keep the position property
		/// </summary>
		public bool AllowPosition;
		/// <summary>
		/// Keep the border, padding and margin properties
		/// </summary>
		public bool AllowBox;
		/// <summary>
		/// Creates the default options
		/// </summary>
		/// <param name="init">Not used</param>
		public StyleSheetProcessOptions(bool init) {
			// The parameterless struct constructor leaves AllowBox false. Only this constructor
			// gives the default of keeping box properties.
			AllowPosition=false;
			AllowBox=true;
		}
	}
}
