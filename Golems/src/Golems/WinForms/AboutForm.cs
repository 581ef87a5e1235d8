/*
 * Fills the about dialog with the product name and informational version read from the assembly's
 * attributes, plus a 32 by 32 bitmap copy of the icon resource. Setting GameMode writes a readable
 * mode name into the game-mode label, which stays hidden until then.
 */
using Golems.Data;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Golems.WinForms;

internal sealed partial class AboutForm : Form
{
	private GameMode _gameMode;

	public AboutForm()
	{
		InitializeComponent();

		var assembly = typeof(AboutForm).Assembly;
		var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()!.Product;
		var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

		using (var icon = new Icon(Properties.Resources.icon, 32, 32))
			_iconPictureBox.Image = icon.ToBitmap();
		_productLabel.Text = product;
		_versionLabel.Text = $"Version {version}";
		Text = $"About {product}";
	}

	internal GameMode GameMode
	{
		get => _gameMode;
		set
		{
			_gameMode = value;
			// Any value outside the four named modes throws here, after the field is already set
			// but before the label changes.
			var text = value switch
			{
				GameMode.Original => "Original",
				GameMode.OhNo => "Oh No!",
				GameMode.Holiday => "Holiday",
				GameMode.Golems => "Golems",
				_ => throw new UnreachableException(),
			};
			_gameModeLabel.Text = $"Game mode: {text}";
			_gameModeLabel.Visible = true;
		}
	}
}
