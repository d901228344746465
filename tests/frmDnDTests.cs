/*
 * Tests the drag-and-drop form through its non-public members. Each drop builds the form as Main
 * does, raises label1's drag handlers by reflection and compares what the form writes to standard
 * output with expected text blocks. A static constructor first writes a small file-class registry
 * under a per-run temp folder and points Mono at it, so association lookups find known commands.
 * Output is captured by pointing descriptor 1 at a temp file through libc, and tree drops switch
 * the filesystem uid with the Linux setfsuid call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AppxTools;
using Xunit;

public class frmDnDTests {
	/// <summary>
	/// Non-public instance members only; the form's controls and protected handlers are reached
	/// with this.
	/// </summary>
	const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Instance;
	/// <summary>
	/// One root per test run, so registry keys, inputs and captured output don't meet files from an
	/// earlier run.
	/// </summary>
	static readonly string tmp = Path.Combine(Path.GetTempPath(), "appxtools-" + Guid.NewGuid().ToString("N"));

	[DllImport("libc")] static extern int dup(int fd);
	[DllImport("libc")] static extern int dup2(int fd, int fd2);
	[DllImport("libc")] static extern int open(string path, int flags, int mode);
	[DllImport("libc")] static extern int close(int fd);
	[DllImport("libc")] static extern int chmod(string path, int mode);
	[DllImport("libc")] static extern int setfsuid(int uid);

	static frmDnDTests() {
		// Mono's registry: HKEY_CLASSES_ROOT is $MONO_REGISTRY_PATH/ClassesRoot, a folder per key.
		regValue(".txt", "txtfile");
		regValue("txtfile/shell/open/command", "edit %1");
		// .cfg gets a CurVer pointing at cfgfile.2, whose command differs from cfgfile's, so a
		// lookup that ignored CurVer would give old %1.
		regValue(".cfg", "cfgfile");
		regValue("cfgfile/curver", "cfgfile.2");
		regValue("cfgfile/shell/open/command", "old %1");
		regValue("cfgfile.2/shell/open/command", "cfgedit %1");
		// Points the registry at the folder whose keys were just written.
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(tmp, "registry"));
	}

	/// <summary>
	/// Writes the key's unnamed default value as a string; CreateDirectory also makes every parent
	/// key in a slash-separated path such as txtfile/shell/open/command.
	/// </summary>
	static void regValue(string key, string value) {
		string dir = Path.Combine(tmp, "registry", "ClassesRoot", key);
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "values.xml"),
			"<values><value name=\"\" type=\"string\">" + value + "</value></values>");
	}

	static object field(object target, string name) {
		return target.GetType().GetField(name, any).GetValue(target);
	}

	/// <summary>
	/// Invokes a non-public instance method, such as a protected On handler, with args as its
	/// parameters and returns its result boxed.
	/// </summary>
	static object call(object target, string name, params object[] args) {
		return target.GetType().GetMethod(name, any).Invoke(target, args);
	}

	/// <summary>
	/// Creates the folder under the run root, or reuses it if it exists, so out can be asked for on
	/// every drop.
	/// </summary>
	static string folder(string name) {
		return Directory.CreateDirectory(Path.Combine(tmp, name)).FullName;
	}

	static string file(string dir, string name, string text) {
		string path = Path.Combine(dir, name);
		File.WriteAllText(path, text);
		return path;
	}

	/// <summary>
	/// Expected text for one dropped entry: path, file name, the caller's type lines, then a blank
	/// line that ends the block.
	/// </summary>
	static string block(string path, string lines) {
		return "path: " + path + "\nname: " + Path.GetFileName(path) + "\n" + lines + "\n\n";
	}

	/// <summary>
	/// Effect starts at None, so a Copy afterwards shows the form chose it; every effect is
	/// offered.
	/// </summary>
	static DragEventArgs dragged(IDataObject data) {
		return new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
	}

	/// <summary>
	/// Drags the data onto label1 of the form as Main creates it, which must take a copy, drops
	/// it there and returns what it wrote on descriptor 1, where Mono writes once the output
	/// encoding is set. A tree drop reads files as nobody, so that a folder without rights is
	/// closed to root too.
	/// </summary>
	static string drop(IDataObject data, params string[] args) {
		// A fresh file per drop under the shared out folder, so earlier captures can't mix in.
		string captured = Path.Combine(folder("out"), Guid.NewGuid().ToString("N"));
		// Pushes out buffered test output first, so none of it lands in the capture.
		Console.Out.Flush();
		// Keeps a copy of the real stdout to put back afterwards.
		int saved = dup(1);
		int fd = open(captured, 0x241, 420);  // O_WRONLY | O_CREAT | O_TRUNC, 0644
		// Descriptor 1 now writes to the file; the extra descriptor is closed because 1 keeps the
		// file open.
		dup2(fd, 1);
		close(fd);
		try {
			frmDnD form = new frmDnD(args);
			DragEventArgs e = dragged(data);
			call(field(form, "label1"), "OnDragEnter", e);
			// Only a drag the form accepts for copying goes on to the drop.
			Assert.Equal(DragDropEffects.Copy, e.Effect);
			// setfsuid returns the previous uid; -1 leaves it as it is for other modes, while tree
			// drops read as uid 65534 until the finally restores the old one.
			int fsuid = setfsuid(Array.IndexOf(args, "tree") < 0 ? -1 : 65534);
			try {
				call(field(form, "label1"), "OnDragDrop", e);
			} finally {
				setfsuid(fsuid);
			}
			// Disposed inside the try, so anything written while disposing is still captured.
			form.Dispose();
		} finally {
			// Flushes what the form wrote before stdout goes back to its saved descriptor.
			Console.Out.Flush();
			dup2(saved, 1);
			close(saved);
		}
		string output = Encoding.UTF8.GetString(File.ReadAllBytes(captured));
		// No byte order mark may appear anywhere in the captured output.
		Assert.DoesNotContain("\uFEFF", output, StringComparison.Ordinal);
		return output;
	}

	static DataObject files(params string[] paths) {
		DataObject data = new DataObject();
		data.SetData(DataFormats.FileDrop, paths);
		return data;
	}

	/// <summary>
	/// Reports whether raising the handler named by on, on the given control, closes the form;
	/// dropStarted is expressed by turning label1's AllowDrop off.
	/// </summary>
	static bool closes(string on, EventArgs e, bool dropStarted, string control = "label1") {
		frmDnD form = new frmDnD(new string[0]);
		// Shown so that Close disposes the form and IsDisposed reveals it.
		form.Show();
		((Label)field(form, "label1")).AllowDrop = !dropStarted;
		call(field(form, control), on, e);
		bool closed = form.IsDisposed;
		form.Dispose();
		return closed;
	}

	[Fact]
	public void ClosesOnlyBeforeADrop() {
		// With drops allowed, a click and a timer tick close the form; with AllowDrop off, neither
		// a click, a drag leave nor a tick does.
		MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
		Assert.True(closes("OnMouseClick", click, false));
		Assert.False(closes("OnMouseClick", click, true));
		Assert.False(closes("OnDragLeave", EventArgs.Empty, true));
		Assert.False(closes("OnTick", EventArgs.Empty, true, "timer1"));
		Assert.True(closes("OnTick", EventArgs.Empty, false, "timer1"));
	}

	[Fact]
	public void FileDropWritesABlockPerFileAndFolder() {
		string dir = folder("both");
		// a.LOG checks that the extension is lowercased; ü is two bytes in UTF-8, hence size 2.
		string a = file(dir, "a.LOG", "abc"), b = file(dir, "b ü.md", "ü");
		string sub = folder("both/sub");
		// Files and the folder each get a block in drop order, missing.log gets none, and File
		// Count counts only the two files.
		Assert.Equal(
			block(a, "type: file\next: log\nsize: 3") + block(b, "type: file\next: md\nsize: 2") +
			block(sub, "type: folder") + "File Count: 2\n",
			drop(files(a, b, sub, Path.Combine(dir, "missing.log")), "both"));
	}

	[Fact]
	public void ModesFilterFilesAndFolders() {
		string dir = folder("modes");
		string a = file(dir, "a.log", "abc"), sub = folder("modes/sub");
		// The second drop gives file, DIR and neither together and expects only the folder with a
		// count of 0.
		Assert.Equal(block(a, "type: file\next: log\nsize: 3") + "File Count: 1\n", drop(files(a, sub), "file"));
		Assert.Equal(block(sub, "type: folder") + "File Count: 0\n", drop(files(a, sub), "file", "DIR", "neither"));
	}

	[Fact]
	public void TreeWritesEveryFileAtEveryDepth() {
		string dir = folder("tree");
		string a = file(dir, "a.log", "abc"), b = file(folder("tree/sub"), "b.log", "b");
		string locked = folder("tree/locked"), c = file(folder("more"), "c.log", "c");
		file(locked, "secret.log", "s");
		// Mode 0 shuts the folder; since the drop reads as uid 65534, secret.log must be skipped
		// without stopping the walk.
		chmod(locked, 0);
		// Tree mode expands the dropped folder into its files at every depth, writes no folder
		// blocks, and still takes c.log from the second path.
		Assert.Equal(
			block(a, "type: file\next: log\nsize: 3") + block(b, "type: file\next: log\nsize: 1") +
			block(c, "type: file\next: log\nsize: 1") + "File Count: 3\n",
			drop(files(dir, c), "tree"));
	}

	[Fact]
	public void CommandIsTheClassOpenCommandFollowingCurVer() {
		string dir = folder("command");
		string txt = file(dir, "a.txt", "a"), cfg = file(dir, "b.cfg", "b"), log = file(dir, "c.log", "c");
		// .txt gives edit %1 directly, .cfg follows CurVer to cfgedit %1 rather than old %1, and
		// .log, with no class, gets no command line.
		Assert.Equal(
			block(txt, "type: file\next: txt\nsize: 1\ncommand: edit %1") +
			block(cfg, "type: file\next: cfg\nsize: 1\ncommand: cfgedit %1") +
			block(log, "type: file\next: log\nsize: 1") + "File Count: 3\n",
			drop(files(txt, cfg, log)));
	}

	[Fact]
	public void ImageIsSavedAsPngInTheOutputFolder() {
		string dir = folder("image");
		DataObject data = new DataObject();
		// An empty metafile stream writes nothing, not even a count, and saves no file.
		data.SetData(DataFormats.EnhancedMetafile, new MemoryStream());
		Assert.Equal("", drop(data, dir));
		Assert.Empty(Directory.GetFiles(dir));

		// A bitmap is saved as a PNG with an 18-digit name in the folder given as the argument,
		// and the output is its block alone, with no File Count line.
		data.SetData(DataFormats.Bitmap, new Bitmap(3, 2));
		string output = drop(data, dir);
		string png = Assert.Single(Directory.GetFiles(dir));
		Assert.Matches(@"^\d{18}\.png$", Path.GetFileName(png));
		using (Image img = Image.FromFile(png)) {
			Assert.Equal(new Size(3, 2), img.Size);
		}
		// Size is the PNG's length on disk, read back rather than fixed.
		Assert.Equal(block(png, "type: file\next: png\nsize: " + new FileInfo(png).Length), output);
	}

	[Fact]
	public void OutlookDropTextRowsAndDescriptorNames() {
		frmDnD form = new frmDnD(new string[0]);
		DataObject text = new DataObject();
		// Tab-separated rows under a header line whose second column header is empty.
		text.SetData(DataFormats.UnicodeText, "Subject\t\tFrom\r\nHello\tx\tAnn\r\nShort");
		var rows = (IList<IDictionary<string, string>>)call(form, "ComOutlookDropText", dragged(text));
		// The x under the blank header is dropped, and the short row gets only the header it
		// reaches.
		Assert.Equal(2, rows.Count);
		Assert.Equal(new Dictionary<string, string> { { "Subject", "Hello" }, { "From", "Ann" } }, rows[0]);
		Assert.Equal(new Dictionary<string, string> { { "Subject", "Short" } }, rows[1]);

		// A 4-byte count whose first byte is 2, then two 332-byte records; each name is written 72
		// bytes into its record, at 76 and 76 + 332.
		byte[] descriptor = new byte[4 + 2 * 332];
		descriptor[0] = 2;
		Encoding.ASCII.GetBytes("report.pdf").CopyTo(descriptor, 76);
		Encoding.ASCII.GetBytes("notes.txt").CopyTo(descriptor, 76 + 332);
		DataObject names = new DataObject();
		names.SetData("FileGroupDescriptor", new MemoryStream(descriptor));
		Assert.Equal(new ArrayList { "report.pdf", "notes.txt" },
			(ArrayList)call(form, "ComOutlookDropFiles", dragged(names)));
		form.Dispose();
	}

	/// <summary>
	/// Builds the nested ComOutlookItem from the given object, checks the type it reports and
	/// returns its property map as text.
	/// </summary>
	static IDictionary<string, string> props(object item, string type) {
		Type itemType = typeof(frmDnD).GetNestedType("ComOutlookItem", BindingFlags.NonPublic);
		object read = Activator.CreateInstance(itemType, item);
		Assert.Equal(type, itemType.GetField("type").GetValue(read).ToString());
		return (IDictionary<string, string>)itemType.GetField("props").GetValue(read);
	}

	[Fact]
	public void OutlookItemPropsAndADropWithoutOutlook() {
		// Expected props leave out Categories with its empty string and the SentOn date, and
		// render Size 42 as text.
		var mail = props(new {
			MessageClass = "IPM.Note", Subject = "Hi", Categories = "", SentOn = new DateTime(4501, 1, 1), Size = 42, To = "Bob"
		}, "Mail");
		Assert.Equal(new Dictionary<string, string> {
			{ "MessageClass", "IPM.Note" }, { "Size", "42" }, { "Subject", "Hi" }, { "To", "Bob" }
		}, mail);
		// IPM.StickyNote reads as Note; Importance is left out while Height stays.
		var note = props(new { MessageClass = "IPM.StickyNote", Importance = 2, Height = 80 }, "Note");
		Assert.Equal(new Dictionary<string, string> { { "Height", "80" }, { "MessageClass", "IPM.StickyNote" } }, note);

		DataObject item = new DataObject();
		// Both RenPrivate formats hold empty streams alongside a text row, and the drop is
		// expected to write nothing at all.
		item.SetData("RenPrivateItem", new MemoryStream());
		item.SetData("RenPrivateMessages", new MemoryStream());
		item.SetData(DataFormats.UnicodeText, "Subject\r\nHi");
		Assert.Equal("", drop(item));
	}
}
