using System;
using System.Reflection;
using System.Windows.Forms;
using AppxTools;
using Xunit;

public class frmDnDTests {
	const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Instance;

	static object field(object target, string name) {
		return target.GetType().GetField(name, any).GetValue(target);
	}

	static void raise(object target, string on, EventArgs e) {
		target.GetType().GetMethod(on, any).Invoke(target, new object[] { e });
	}

	static bool closes(string on, EventArgs e, bool dropStarted, string control = "label1") {
		frmDnD form = new frmDnD(new string[0]);
		form.Show();
		((Label)field(form, "label1")).AllowDrop = !dropStarted;
		raise(field(form, control), on, e);
		bool closed = form.IsDisposed;
		form.Dispose();
		return closed;
	}

	[Fact]
	public void ClosesOnlyBeforeADrop() {
		MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
		Assert.True(closes("OnMouseClick", click, false));
		Assert.False(closes("OnMouseClick", click, true));
		Assert.False(closes("OnDragLeave", EventArgs.Empty, true));
		Assert.False(closes("OnTick", EventArgs.Empty, true, "timer1"));
		Assert.True(closes("OnTick", EventArgs.Empty, false, "timer1"));
	}
}
