/*
 * Checks that Localizer.Get returns the resource text for a known key under English, and for an
 * unknown key returns the given fallback or else the key itself.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using LanneVio.Shared;
using LanneVio.SharedResources;
using Xunit;

namespace LanneVio.Tests;

public class SharedTests
{
    [Fact]
    public void Localizer_returns_the_resource_text_and_falls_back_for_an_unknown_key()
    {
        Assert.Equal(Resource1.Caption_Error, Localizer.Get("Caption_Error", culture: CultureInfo.GetCultureInfo("en")));
        Assert.Equal("fallback", Localizer.Get("No_Such_Key", "fallback"));
        Assert.Equal("No_Such_Key", Localizer.Get("No_Such_Key"));
    }
}
