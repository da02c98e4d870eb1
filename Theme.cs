/*
 * Keeps the application's light or dark state and colors WinForms controls to match it. Set works
 * out dark mode from the mode, asking TotalCommander when the mode is Auto, and raises Changed
 * only when the state flips. Apply walks a control tree, colors each control by its type and then
 * by a role stored with Mark, and switches native window themes and the title bar through
 * NativeMethods. Native changes that need a window handle wait for HandleCreated. MenuRenderer and
 * MenuColors give tool strip menus a matching color table.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TCPowerToys {
	internal static class Theme {
		/// <summary>
		/// Entries don't keep their controls alive, and the ThemeRole is stored boxed because the
		/// table's values must be reference types.
		/// </summary>
		private static readonly ConditionalWeakTable<Control, object> roles = new();

		public static bool Dark { get; private set; }

		public static event Action Changed;

		public static void Set(ThemeMode mode, string wincmdIni)
		{
			bool dark = mode == ThemeMode.Dark || mode == ThemeMode.Auto && TotalCommander.UsesDarkMode(wincmdIni);
			// Dark starts false, so choosing Light at startup raises no Changed event.
			if (dark == Dark) return;
			Dark = dark;
			Changed?.Invoke();
		}

		public static Color Face => Dark ? Color.FromArgb(0x20, 0x20, 0x20) : SystemColors.Control;
		public static Color Window => Dark ? Color.FromArgb(0x19, 0x19, 0x19) : SystemColors.Window;
		public static Color Text => Dark ? Color.FromArgb(0xF0, 0xF0, 0xF0) : SystemColors.ControlText;
		public static Color GrayText => Dark ? Color.FromArgb(0xA0, 0xA0, 0xA0) : SystemColors.GrayText;
		public static Color Line => Dark ? Color.FromArgb(0x40, 0x40, 0x40) : SystemColors.ControlDark;
		public static Color Link => Dark ? Color.FromArgb(0x4C, 0xC2, 0xFF) : Color.FromArgb(0x00, 0x67, 0xC0);
		/// <summary>
		/// These three colors are used only by StyleButton in dark mode.
		/// </summary>
		private static Color Button => Color.FromArgb(0x33, 0x33, 0x33);
		private static Color ButtonHover => Color.FromArgb(0x40, 0x40, 0x40);
		private static Color ButtonBorder => Color.FromArgb(0x5A, 0x5A, 0x5A);

		/// <summary>
		/// Marks a control's theme role (see <see cref="ThemeRole"/>) and returns the control, so it can be
		/// embedded in the <c>new</c>.
		/// </summary>
		public static T Mark<T>(T control, ThemeRole role) where T : Control
		{
			// Add throws on an existing key, so a control is removed first and marking it again
			// replaces its role.
			roles.Remove(control);
			roles.Add(control, role);
			return control;
		}

		/// <summary>
		/// Colors the control and its children to follow <see cref="Dark"/>; controls marked Fixed are left as they are.
		/// </summary>
		public static void Apply(Control control)
		{
			// An unmarked control has a null role and gets only the colors for its type.
			ThemeRole? role = roles.TryGetValue(control, out object value) ? (ThemeRole)value : null;
			// Returning here also leaves the control's children untouched.
			if (role == ThemeRole.Fixed) return;
			switch (control)
			{
				case Form form:
					form.BackColor = Face;
					form.ForeColor = Text;
					if (form.IsHandleCreated) DarkTitleBar(form);
					else form.HandleCreated += (_, _) => DarkTitleBar(form);
					break;
				case TextBox or ListBox or ListView or ComboBox:
					control.BackColor = Window;
					control.ForeColor = Text;
					// ComboBox uses "CFD" and ListView "ItemsView"; in dark mode Native prefixes
					// the name with "DarkMode_", and in light mode it maps "CFD" to null and
					// "ItemsView" to "Explorer".
					Native(control, control is ComboBox ? "CFD" : control is ListView ? "ItemsView" : "Explorer");
					break;
				case GroupBox:
					// In light mode the color is inherited again.
					if (Dark) control.ForeColor = Text;
					else control.ResetForeColor();
					break;
				case Button button:
					StyleButton(button);
					break;
				case LinkLabel link:
					link.LinkColor = link.ActiveLinkColor = Link;
					break;
				case ScrollableControl scroll when scroll.AutoScroll:
					Native(control, "Explorer");
					break;
			}
			// A role is applied after the type colors, so it overrides them; for example, a
			// Surface panel gets the Window background.
			switch (role)
			{
				case ThemeRole.Surface: control.BackColor = Window; break;
				case ThemeRole.Note: control.ForeColor = GrayText; break;
				case ThemeRole.Line: control.BackColor = Line; break;
			}
			foreach (Control child in control.Controls) Apply(child);
			// Passing true repaints the children as well.
			control.Invalidate(true);
		}

		private static void StyleButton(Button button)
		{
			// Dark buttons are flat so that the FlatAppearance colors take effect; the light
			// branch restores the standard style with visual style colors.
			if (Dark)
			{
				button.FlatStyle = FlatStyle.Flat;
				button.BackColor = Button;
				button.ForeColor = Text;
				button.FlatAppearance.BorderColor = ButtonBorder;
				button.FlatAppearance.MouseOverBackColor = ButtonHover;
				button.FlatAppearance.MouseDownBackColor = ButtonBorder;
			}
			else
			{
				button.FlatStyle = FlatStyle.Standard;
				button.ResetBackColor();
				button.ResetForeColor();
				button.UseVisualStyleBackColor = true;
			}
		}

		private static void Native(Control control, string name)
		{
			// Set reads Dark when it runs, so a deferred call uses the state at the time the
			// handle is created.
			if (control.IsHandleCreated) Set();
			else control.HandleCreated += (_, _) => Set();

			void Set()
			{
				NativeMethods.SetWindowTheme(
					control.Handle,
					Dark ? "DarkMode_" + name :
						name switch { "CFD" => null, "ItemsView" => "Explorer", _ => name },
					null);
			}
		}

		private static void DarkTitleBar(Form form)
		{
			// A value of 1 turns on the dark frame and 0 restores the light one; a nonzero result
			// means the attribute was rejected.
			int value = Dark ? 1 : 0;
			if (NativeMethods.DwmSetWindowAttribute(form.Handle, 20, ref value, sizeof(int)) != 0) //DWMWA_USE_IMMERSIVE_DARK_MODE
				NativeMethods.DwmSetWindowAttribute(form.Handle, 19, ref value, sizeof(int)); //the early Windows 10 value
			// A visible form redraws its frame only when told that the frame changed.
			if (form.Visible) NativeMethods.SetWindowPos(form.Handle, IntPtr.Zero, 0, 0, 0, 0,
				NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_FRAMECHANGED);
		}

		/// <summary>
		/// A new renderer is built on each call, so it reflects Dark at that moment.
		/// </summary>
		public static ToolStripRenderer MenuRenderer() => Dark
			? new ToolStripProfessionalRenderer(MenuColors()) { RoundedEdges = false }
			: new ToolStripProfessionalRenderer();

		public static ProfessionalColorTable MenuColors() => Dark ? new DarkMenuColors() : new ProfessionalColorTable();

		/// <summary>Colors for the Professional renderer: a dark popup and a lighter selection.</summary>
		private sealed class DarkMenuColors : ProfessionalColorTable
		{
			/// <summary>
			/// Back also fills the image margin and the light separator line so they blend into the
			/// popup; Selected fills and borders the highlighted item.
			/// </summary>
			private static readonly Color Back = Color.FromArgb(0x2B, 0x2B, 0x2B), Selected = Color.FromArgb(0x41, 0x41, 0x41);

			public override Color ToolStripDropDownBackground => Back;
			public override Color ImageMarginGradientBegin => Back;
			public override Color ImageMarginGradientMiddle => Back;
			public override Color ImageMarginGradientEnd => Back;
			public override Color MenuBorder => Color.FromArgb(0x50, 0x50, 0x50);
			public override Color MenuItemBorder => Selected;
			public override Color MenuItemSelected => Selected;
			public override Color MenuItemSelectedGradientBegin => Selected;
			public override Color MenuItemSelectedGradientEnd => Selected;
			public override Color SeparatorDark => Color.FromArgb(0x50, 0x50, 0x50);
			public override Color SeparatorLight => Back;
		}
	}
}
