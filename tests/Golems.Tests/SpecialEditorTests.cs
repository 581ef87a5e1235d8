using System.Collections.Immutable;
using System.Reflection;
using System.Windows.Forms;
using Golems.Data;
using Golems.WinForms.Editors;

namespace Golems.Tests;

public class SpecialEditorTests
{
	/// <summary>
	/// Drives a VgaSpecialEditorForm through its menus; file dialogs get the next queued path
	/// typed in and accepted, any other dialog but the busy form is closed and counted.
	/// GIF files go to a folder of their own: Mono's file dialog makes thumbnails of the images it
	/// lists on a thread that deadlocks with the dialog's closing, so no dialog may list one.
	/// </summary>
	private sealed class Editor : IDisposable
	{
		private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
		private readonly Queue<string> _paths = new();
		private readonly Dictionary<Form, int> _accepted = [];

		public readonly VgaSpecialEditorForm Form = new();
		public readonly string Directory = Path.Combine(Path.GetTempPath(), "special-" + Guid.NewGuid().ToString("N"));
		public int UnexpectedDialogs;

		public Editor()
		{
			System.IO.Directory.CreateDirectory(Path.Combine(Directory, "gif"));
			_timer.Tick += HandleTick;
			_timer.Start();
			Form.Show();
		}

		public VgaSpecial Special => Get<VgaSpecial>("_vgaSpecial");

		public T Get<T>(string name) => (T)typeof(VgaSpecialEditorForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

		public void Click(string menuItem, params string[] fileNames)
		{
			foreach (var fileName in fileNames) {
				_paths.Enqueue(Path.Combine(Directory, fileName.EndsWith(".gif") ? "gif" : "", fileName));
			}
			Get<ToolStripMenuItem>(menuItem).PerformClick();
			Assert.Empty(_paths);
			Assert.Equal(0, UnexpectedDialogs);
		}

		public void Dispose()
		{
			Form.Dispose();
			_timer.Dispose();
			System.IO.Directory.Delete(Directory, true);
		}

		private void HandleTick(object? sender, EventArgs e)
		{
			// Only this thread's forms: other test classes may run windows of their own.
			foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) {
				if (form == Form || form.InvokeRequired || !form.Visible || form.GetType().Name == "BusyForm") {
					continue;
				}
				// An accepted dialog still open after a second has refused the path.
				if (_accepted.TryGetValue(form, out var ticks)) {
					if ((_accepted[form] = ticks + 1) == 20) {
						UnexpectedDialogs++;
						form.Close();
					}
					continue;
				}
				var label = form.Controls.OfType<Label>().FirstOrDefault(l => l.Text == "File name:");
				if (label is null || _paths.Count == 0) {
					UnexpectedDialogs++;
					form.Close();
					continue;
				}
				_accepted.Add(form, 0);
				FileDialogs.Accept(form, Directory, _paths.Dequeue());
			}
		}
	}

	/// <summary>
	/// A special with colours 9-15 all different and every image different.
	/// </summary>
	private static VgaSpecial Sample(byte seed)
	{
		var images = Enumerable.Range(0, 4).Select(i => Enumerable.Range(0, 38400).Select(p => {
			var value = (p / 7 + p / 960 * seed + i * 3) % 8;
			return (byte)(value == 0 ? 0 : value + 8);
		}).ToImmutableArray());
		return new(
			[.. Enumerable.Range(0, 8).Select(i => new VgaColor((byte)(i * 8 + seed & 63), (byte)(63 - i * 8), (byte)(seed * 5 & 63)))],
			[.. Enumerable.Range(0, 8).Select(i => new EgaColor((byte)(i + seed)))],
			[.. Enumerable.Range(0, 8).Select(i => new EgaColor((byte)(i * 7 + seed & 63)))],
			[.. images]);
	}

	private static void WriteSample(Editor editor, string fileName, VgaSpecial special)
	{
		using var stream = File.Create(Path.Combine(editor.Directory, fileName));
		special.WriteTo(stream);
	}

	private static VgaSpecial ReadSpecial(Editor editor, string fileName)
	{
		using var stream = File.OpenRead(Path.Combine(editor.Directory, fileName));
		return VgaSpecial.ReadFrom(stream);
	}

	private static void EditRed(Editor editor, int listIndex, int red)
	{
		editor.Get<ListBox>("_paletteListBox").SelectedIndex = listIndex;
		editor.Get<NumericUpDown>("_vgaRUpDown").Value = red;
	}

	[Fact]
	public void EditedSpecialIsSavedAndReadBack()
	{
		using var editor = new Editor();
		WriteSample(editor, "VGASPECA.DAT", Sample(3));
		editor.Click("_loadMenuItem", "VGASPECA.DAT");
		EditRed(editor, 11, 45);

		editor.Click("_saveMenuItem");

		var special = ReadSpecial(editor, "VGASPECA.DAT");
		Assert.Equal(45, special.VgaViewCustomColors[3].R6);
		Assert.Equal(editor.Special.VgaViewCustomColors.ToArray(), special.VgaViewCustomColors.ToArray());
		Assert.Equal(Sample(3).Images.Select(i => i.ToArray()), special.Images.Select(i => i.ToArray()));
		Assert.StartsWith("VGASPECA.DAT", editor.Form.Text);

		// Save As writes under the name chosen, whose character gives the id.
		editor.Click("_saveAsMenuItem", "VGASPECb.DAT");
		Assert.Equal(special.VgaViewCustomColors.ToArray(), ReadSpecial(editor, "VGASPECb.DAT").VgaViewCustomColors.ToArray());
		Assert.StartsWith("VGASPECb.DAT", editor.Form.Text);
	}

	[Fact]
	public void ExportedSpecialImageImportsAsTheSameImages()
	{
		using var editor = new Editor();
		var sample = Sample(5);
		WriteSample(editor, "VGASPEC0.DAT", sample);
		// The same colours with blank images.
		WriteSample(editor, "VGASPEC1.DAT", new(sample.VgaViewCustomColors, sample.EgaPreviewCustomColors, sample.EgaViewCustomColors, [.. Enumerable.Repeat(ImmutableArray.Create(new byte[38400]), 4)]));
		editor.Click("_loadMenuItem", "VGASPEC0.DAT");
		editor.Click("_exportSpecialMenuItem", "Special.gif");
		editor.Click("_loadMenuItem", "VGASPEC1.DAT");

		editor.Click("_importSpecialMenuItem", "Special.gif");

		Assert.Equal(sample.Images.Select(i => i.ToArray()), editor.Special.Images.Select(i => i.ToArray()));
	}

	[Fact]
	public void ExportedPaletteImportsAsTheSameColors()
	{
		using var editor = new Editor();
		WriteSample(editor, "VGASPEC0.DAT", Sample(7));
		WriteSample(editor, "VGASPEC1.DAT", Sample(20));
		editor.Click("_loadMenuItem", "VGASPEC0.DAT");
		editor.Click("_exportPaletteMenuItem", "VGA.gif");
		editor.Click("_loadMenuItem", "VGASPEC1.DAT");

		editor.Click("_importPaletteMenuItem", "VGA.gif");

		// Custom colour 0 takes the fixed colour, which list entry 8 shows.
		VgaColor[] expected = [VgaSpecial.VgaColor8, .. Sample(7).VgaViewCustomColors.Skip(1)];
		Assert.Equal(expected, editor.Special.VgaViewCustomColors.ToArray());
		Assert.Equal(Sample(20).EgaViewCustomColors.ToArray(), editor.Special.EgaViewCustomColors.ToArray());
	}

	[Fact]
	public void UndoRestoresAColorEdit()
	{
		using var editor = new Editor();
		EditRed(editor, 9, 30);
		Assert.Equal(30, editor.Special.VgaViewCustomColors[1].R6);
		Assert.StartsWith("*", editor.Form.Text);

		editor.Click("_undoMenuItem");

		Assert.Equal(0, editor.Special.VgaViewCustomColors[1].R6);
		Assert.Equal(0, editor.Get<NumericUpDown>("_vgaRUpDown").Value);
		Assert.DoesNotContain("*", editor.Form.Text);

		editor.Click("_redoMenuItem");

		Assert.Equal(30, editor.Special.VgaViewCustomColors[1].R6);
	}
}
