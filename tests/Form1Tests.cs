using System.Windows.Forms;
using Xunit;

namespace program
{
    public class Form1Tests
    {
        [Fact]
        public void MainWindowOpensDisconnected()
        {
            using (var form = new Form1())
            {
                form.Show();
                Assert.Equal("Čítač v1.1", form.Text);
                Assert.Equal("Connect", form.Controls["connectButton"].Text);
                foreach (var name in new[] { "sendButton", "chan1en", "chan2en", "chan3en", "chan4en", "div1sel", "div2sel", "div3sel", "div4sel" })
                    Assert.False(form.Controls[name].Enabled, name);
            }
        }
    }
}
