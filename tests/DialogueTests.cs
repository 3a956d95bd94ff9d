/*
 * Shows a CAPTCHADialogue modally with a validator that accepts exactly six word characters. A
 * timer tick inside the dialog's message loop types a short code and then a full one, recording
 * whether Go is enabled each time. It then raises KeyUp with Return and expects the dialog to
 * close with OK and keep the full code as Response.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Habbo;
using Xunit;

public class DialogueTests
{
    [Fact]
    public void GoFollowsValidatorAndReturnPressesIt()
    {
        CAPTCHADialogue dialogue = new CAPTCHADialogue();
        dialogue.Validator = new Regex("^\\w{6}$");
        bool enabledShort = true, enabledFull = false;
        // A WinForms timer ticks on the UI thread, so its handler runs while the blocking
        // ShowDialog call below pumps messages.
        Timer timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            TextBox box = dialogue.Controls.OfType<TextBox>().Single();
            Button go = dialogue.Controls.OfType<Button>().Single();
            box.Focus();
            box.Text = "ab";
            enabledShort = go.Enabled;
            box.Text = "abc123";
            enabledFull = go.Enabled;
            // OnKeyUp is protected on Control, so reflection is needed to raise KeyUp with Return
            // on the text box.
            typeof(Control).GetMethod("OnKeyUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
        };
        timer.Start();
        Assert.Equal(DialogResult.OK, dialogue.ShowDialog());
        Assert.False(enabledShort);
        Assert.True(enabledFull);
        Assert.Equal("abc123", dialogue.Response);
    }
}
