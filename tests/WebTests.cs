/*
 * Drives Bunny against the local hotel that StandIn serves, covering hotel suffixes, raw page and
 * image requests, login and registration through the captcha dialogue, motto storage, and account
 * lookups. The accounts alice/secret and bob/hunter2 belong to that shared server, so a change
 * such as a saved motto can be seen by later sessions.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using Habbo;
using Xunit;

public class WebTests
{
    [Fact]
    public void HotelKeepsTheSuffixWithoutTheSlash()
    {
        Bunny bunny = new Bunny();
        // Each suffix is set both bare and with a trailing slash, and the getter returns it
        // without the slash both times.
        foreach (string hotel in new[] { "co.uk", "com", "com.br", "fi" })
        {
            bunny.Hotel = hotel;
            Assert.Equal(hotel, bunny.Hotel);
            bunny.Hotel = hotel + "/";
            Assert.Equal(hotel, bunny.Hotel);
        }
        Assert.Throws<ArgumentException>(() => bunny.Hotel = "x");
    }

    [Fact]
    public void RequestSendsQueriesFormsAndAjaxHeaders()
    {
        // The query string is passed as a plain string, while form fields go in a Hashtable.
        Bunny bunny = StandIn.LoggedIn("alice", "secret");
        Assert.Contains("id=\"avatarmotto\"", bunny.Request(Bunny.URL_PROFILE, PageType.HTTP, RequestType.GET, "tab=2"));
        Hashtable form = new Hashtable();
        form["accountId"] = bunny.AccountId;
        Assert.Contains("class=\"tag\"", bunny.Request(Bunny.URL_TAG_LIST, PageType.HTTP, RequestType.POST, form));
        form = new Hashtable();
        form["motto"] = "posted";
        // The same motto post without the final true argument gets a reply mentioning AJAX, and
        // with it gets Saved, so that flag decides whether the server accepts the post.
        Assert.Contains("AJAX", bunny.Request(Bunny.URL_MOTTO_SET, PageType.HTTP, RequestType.POST, form));
        Assert.Contains("Saved", bunny.Request(Bunny.URL_MOTTO_SET, PageType.HTTP, RequestType.POST, form, true));
        Assert.Contains("not found", bunny.Request("no/such/page"));
        using (Image image = bunny.RequestImage(Bunny.URL_CAPTCHA))
            Assert.Equal(200, image.Width);
    }

    [Fact]
    public void LoginRefusesWrongCredentialsThenAsksForTheCaptcha()
    {
        Bunny bunny = StandIn.Visitor();
        // A wrong password yields exactly one error message.
        Assert.Equal(new[] { "Your username or password was wrong." }, bunny.Login("bob", "wrong"));
        string[] errors = null;
        // The next attempt opens the captcha dialogue, and AnswerCaptcha returns the text of its
        // label.
        Assert.Equal("Type the code that you see", StandIn.AnswerCaptcha(() => errors = bunny.Login("bob", "hunter2")));
        Assert.Null(errors);
        Assert.True(bunny.IsLoggedIn);
        // Once logged in, setting Hotel, Username or Password throws.
        Assert.Throws<AlreadyLoggedInException>(() => bunny.Hotel = "com");
        Assert.Throws<AlreadyLoggedInException>(() => bunny.Username = "alice");
        Assert.Throws<AlreadyLoggedInException>(() => bunny.Password = "secret");
    }

    [Fact]
    public void RegisterAnswersTheCaptchaAndLogsIn()
    {
        Bunny bunny = StandIn.Visitor();
        string[] errors = null;
        // Registering a taken name still asks for the captcha before reporting the error, and
        // leaves the session logged out.
        Assert.Equal("Type the code that you see", StandIn.AnswerCaptcha(() => errors = bunny.Register("bob", GenderCode.M, "pw", "hd-180-1", "bob@example.org", new DateTime(1990, 5, 1), false)));
        Assert.Equal(new[] { "This name is already taken." }, errors);
        Assert.False(bunny.IsLoggedIn);
        StandIn.AnswerCaptcha(() => errors = bunny.Register("carol", GenderCode.F, "pw", "hd-600-1", "carol@example.org", new DateTime(1991, 6, 2), true));
        Assert.Null(errors);
        Assert.Equal("carol", bunny.GetAccountById(bunny.AccountId));
        // A separate session can log in as the new account, so registration stored it on the
        // server.
        Assert.Null(StandIn.Visitor().Login("carol", "pw"));
    }

    [Fact]
    public void MottoIsStoredAndReadBack()
    {
        Bunny bunny = StandIn.LoggedIn("alice", "secret");
        bunny.Motto = "Out building";
        // A second login reads the motto back, so it was stored on the server rather than only in
        // this session.
        Assert.Equal("Out building", StandIn.LoggedIn("alice", "secret").Motto);
        bunny.Logout();
        Assert.Throws<NotLoggedInException>(() => bunny.Motto);
        Assert.Throws<NotLoggedInException>(() => bunny.Motto = "x");
    }

    [Fact]
    public void AccountsAreLookedUpByNameAndId()
    {
        Bunny bunny = StandIn.LoggedIn("alice", "secret");
        Assert.Equal("bob", bunny.GetAccountById(bunny.GetAccountId("bob")));
        Assert.Equal("alice", bunny.GetAccountById(bunny.AccountId));
        // An unknown name or id throws UserNonExistantException rather than returning a value.
        Assert.Throws<UserNonExistantException>(() => bunny.GetAccountId("nobody"));
        Assert.Throws<UserNonExistantException>(() => bunny.GetAccountById(9999));
    }
}
