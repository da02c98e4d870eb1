namespace TCPowerToys {
	/// <summary>
	/// Auto is dark when Total Commander is dark.
	/// </summary>
	internal enum ThemeMode { Auto, Light, Dark }

	/// <summary>
	/// The free space bar of local drives in the Drive Menu.
	/// </summary>
	internal enum DriveBar { None, Explorer, Compact, Info }

	/// <summary>
	/// How <see cref="Theme.Apply"/> colors a marked control beyond what its type gets.
	/// </summary>
	internal enum ThemeRole
	{
		/// <summary>Left as it is, children included.</summary>
		Fixed,
		/// <summary>The window background.</summary>
		Surface,
		/// <summary>Gray text.</summary>
		Note,
		/// <summary>A divider line.</summary>
		Line,
	}
}
