/*
 * Checks Dialog1 built with two messages: each message fills one label, the title joins them with
 * a space, and OK closes it; tests run one at a time because they share Settings.Instance.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBCheck2012.Tests
{
	public class DialogTests
	{
		[Fact]
		public void TwoMessagesFillTheLabelsAndTitleAndOkCloses()
		{
			var dialog = new Dialog1("first", "second");
			Assert.Equal(new[] { "first", "second" }, dialog.Controls.OfType<Label>().Select(l => l.Text).OrderBy(t => t));
			Assert.Equal("first second", dialog.Text);
			// Clicking OK once the dialog is shown ends Application.Run, so the test does not
			// block.
			dialog.Shown += (s, e) => dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
			Application.Run(dialog);
			Assert.True(dialog.IsDisposed);
		}
	}
}
