using System;
using Habbo;
using Xunit;

public class WebTests
{
    [Fact]
    public void HotelKeepsTheSuffixWithoutTheSlash()
    {
        Bunny bunny = new Bunny();
        foreach (string hotel in new[] { "co.uk", "com", "com.br", "fi" })
        {
            bunny.Hotel = hotel;
            Assert.Equal(hotel, bunny.Hotel);
            bunny.Hotel = hotel + "/";
            Assert.Equal(hotel, bunny.Hotel);
        }
        Assert.Throws<ArgumentException>(() => bunny.Hotel = "x");
    }
}
