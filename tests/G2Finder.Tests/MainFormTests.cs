using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace G2Finder.Tests
{
    // Runs under Xvfb: a real MainForm, which creates its own EthService when it loads.
    public class MainFormTests : IDisposable
    {
        private readonly MainForm mForm = new MainForm();
        private readonly ListView mView;

        public MainFormTests()
        {
            mForm.Show();
            // Expects exactly one ListView among the form's top-level controls; Single throws
            // otherwise.
            mView = mForm.Controls.OfType<ListView>().Single();
        }

        public void Dispose()
        {
            if (!mForm.IsDisposed)
                mForm.Close();
            // A test may leave the exit code set, for example to a packed address, and that value
            // would become the test process's exit status.
            Environment.ExitCode = 0;
        }

        private static Button ButtonOf(Form form, string text)
        {
            return form.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        private void ShowsRows(int count)
        {
            // Application.DoEvents lets the form handle its pending messages on every poll, so
            // list changes that go through its message loop show while the test thread waits.
            Device.WaitFor(() => { Application.DoEvents(); return mView.Items.Count == count; });
        }

        private void AnswerQuery()
        {
            IPEndPoint finder = Device.WaitForQuery();
            Device.Answer(finder, "127.0.0.2", Device.G2Answer("00:11:22:33:44:55", "G2 bench", "4.1.2"));
        }

        [Fact]
        public void OkReturnsTheChosenDevicesAddress()
        {
            AnswerQuery();
            ShowsRows(1);
            Assert.Equal(new[] { "127.0.0.2", "G2 bench", "4.1.2" },
                mView.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text));

            mView.Items[0].Selected = true;
            ButtonOf(mForm, "OK").PerformClick();
            Assert.Equal((127 << 24) | 2, Environment.ExitCode);
            Assert.True(mForm.IsDisposed);
        }

        [Fact]
        public void RefreshEmptiesTheListUntilTheNextAnswers()
        {
            AnswerQuery();
            ShowsRows(1);

            ButtonOf(mForm, "Refresh").PerformClick();
            ShowsRows(0);
            AnswerQuery();
            ShowsRows(1);
        }

        [Fact]
        public void OkWithoutAChosenRowAndCancelReturnZero()
        {
            Device.WaitForQuery(); // its service has started, so closing the form stops it
            // Starting from 1 shows that OK with no row chosen writes 0, rather than merely
            // leaving the default.
            Environment.ExitCode = 1;
            ButtonOf(mForm, "OK").PerformClick();
            Assert.Equal(0, Environment.ExitCode);
            Assert.True(mForm.IsDisposed);

            // The first form is disposed, so a second one is needed. Its own service sends a query
            // once it is shown, and Cancel also leaves 0.
            MainForm other = new MainForm();
            other.Show();
            Device.WaitForQuery();
            ButtonOf(other, "Cancel").PerformClick();
            Assert.Equal(0, Environment.ExitCode);
            Assert.True(other.IsDisposed);
        }
    }
}
