using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Habbo;
using Stubs;
using Xunit;

// The dialogue needs one UI thread at a time, and the stand-in's state is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the stand-in once and points this process's web requests at it, as http_proxy does for a caller.</summary>
public static class StandIn
{
    public static readonly Hotel Hotel = new Hotel(0);

    static StandIn()
    {
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Hotel.Port);
    }
    /// <summary>A new session whose requests reach the stand-in.</summary>
    public static Bunny Visitor()
    {
        return new Bunny();
    }
    public static Bunny LoggedIn(string name, string password)
    {
        Bunny bunny = Visitor();
        Assert.Null(bunny.Login(name, password));
        return bunny;
    }
    /// <summary>
    /// Runs call, answering the captcha dialogue that it opens as a person would: types the code that the
    /// image shows and presses Go. Returns the request text that the dialogue showed, or null when its image was empty.
    /// </summary>
    public static string AnswerCaptcha(Action call)
    {
        string shown = null;
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            CAPTCHADialogue dialogue = Application.OpenForms.OfType<CAPTCHADialogue>().FirstOrDefault();
            if (dialogue == null)
                return;
            timer.Stop();
            if (dialogue.Controls.OfType<PictureBox>().Single().Image != null)
                shown = dialogue.Controls.OfType<Label>().Single().Text;
            dialogue.Controls.OfType<TextBox>().Single().Text = Hotel.LastCaptcha;
            dialogue.Controls.OfType<Button>().Single().PerformClick();
        };
        timer.Start();
        call();
        timer.Dispose();
        return shown;
    }
}
