/*
 * Checks the chart's search filters: a drop-down of a column's sorted distinct values, a text box,
 * a date box and a numeric operator, each sent through Site.PostBack, plus the two connections
 * that take the region from the URL.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace LorleTix.Tests
{
  public class FilterTests
  {
    [Fact]
    public void DropDownListsTheSortedValuesAndChartsItsPreset()
    {
      string html = Site.Chart("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Product\" SearchFilter=\"@Region^=South\"");
      // Whitespace is collapsed first. The list starts with an empty option and holds each region
      // once, sorted, with South selected; South is the filter's preset and is already applied to
      // the points.
      Assert.Contains("<option value=\"\"></option> <option value=\"East\">East</option> <option value=\"North\">North</option> <option selected=\"selected\" value=\"South\">South</option> </select>", Regex.Replace(html, "\\s+", " "));
      Assert.Equal("Gadget=80|Widget=200", ChartTests.Points(html));
    }

    [Fact]
    public void DropDownChoicePostsBackAndResetsByReload()
    {
      Site.Get("Default.aspx");
      // %24 encodes the '$' in Chart$AECHcombo0. The Site.Get call just before makes Default.aspx
      // the last page, whose view state is posted back.
      string html = Site.PostBack("__EVENTTARGET=Chart%24AECHcombo0&Chart%24AECHcombo0=North");
      Assert.Equal("North=195.75", ChartTests.Points(html));
      Assert.Contains("<p class=AECHfooter>3 sales</p>", html);
      Assert.Contains("<option selected=\"selected\" value=\"North\">North</option>", html);
      Assert.Contains("<option value=\"East\">East</option>", html);
      Assert.Contains("onclick='refreshAEGCpage()'", html);
      Assert.Contains("function refreshAEGCpage() {window.location.href = window.location.href;}", html);
    }

    [Fact]
    public void TextBoxMatchesPartOfTheTextIgnoringCase()
    {
      Site.Get("Default.aspx");
      Assert.Equal("South=80|North=45.25", ChartTests.Points(Site.PostBack("__EVENTTARGET=Chart%24ctl02&Chart%24ctl02=GAD")));
    }

    [Fact]
    public void DateBoxComparesDatesWithItsOperator()
    {
      Site.Get("Default.aspx");
      Assert.Equal("East=150|South=200|North=30", ChartTests.Points(Site.PostBack("Chart%24FilterButton=Search&Chart%24AECHdtc2%24Date=3%2F5%2F2024")));
    }

    [Fact]
    public void OperatorComparesNumbersAsNumbers()
    {
      Site.Chart("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Region\" SearchFilter=\"Units>\"");
      // Units 10 and 12 pass "> 9" as numbers; as text, "10" and "12" sort before "9" and would
      // fail.
      Assert.Equal("North=120.5|South=200", ChartTests.Points(Site.PostBack("__EVENTTARGET=Chart%24ctl01&Chart%24ctl01=9")));
    }

    [Fact]
    public void FieldConnectionFiltersByTheUrlParameter()
    {
      string html = Site.Chart("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Region\" SearchFilter=\"$Region\"", "region=East", "Chart.SetConnectionInterface(RegionFilter);");
      Assert.Equal("East=150", ChartTests.Points(html));
    }

    [Fact]
    public void FilterValuesConnectionMatchesAnyOfItsValues()
    {
      // Default.aspx connects the chart's filter values to RegionFilter, so items of either region
      // match.
      Assert.Equal("North=195.75|East=150", ChartTests.Points(Site.Get("Default.aspx", "region=North&region=East")));
    }
  }
}
