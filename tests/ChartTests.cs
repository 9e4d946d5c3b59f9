/*
 * Drives the example site through Site and checks the chart markup it returns: script data points,
 * series rows, table cells, how list and URL text is escaped, numbers under a comma culture, item
 * selection by view and CAML, the tile banner, the licence checks, the tool pane and configuration
 * errors. Most tests build a page with Site.Chart from chart attributes and compare its points
 * through Points, so the expected strings follow the Sales data in site.xml.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LorleTix.Tests
{
  public class ChartTests
  {
    // The single series points of a chart script, as "label=value|...".
    public static string Points(string html)
    {
      // Each match pairs a row's label cell (column 0, a quoted string) with its value cell
      // (column 1, the raw text up to the closing parenthesis), so "data.setValue(0, 0,
      // 'North');\n  data.setValue(0, 1, 195.75)" gives "North=195.75"; rows with other spacing
      // give no match, and a page without such rows gives an empty string.
      return string.Join("|", Regex.Matches(html, "data.setValue\\(\\d+, 0, '([^']*)'\\);\n  data.setValue\\(\\d+, 1, ([^)]*)\\)").Cast<Match>().Select(m => m.Groups[1].Value + "=" + m.Groups[2].Value));
    }

    [Fact]
    public void ExamplePageChartsTheListSummedByRegion()
    {
      string html = Site.Get("Default.aspx");
      Assert.Contains("<div id='Chart'>", html);
      Assert.Contains("google.visualization.ColumnChart(document.getElementById('AEchart", html);
      Assert.Contains("title: 'Sales by Region'", html);
      Assert.Contains("format:'currency'", html);
      Assert.Equal("North=195.75|South=280|East=150", Points(html));
      Assert.Contains("<p class=AECHfooter>6 sales</p>", html);
    }

    /// <summary>
    /// With "none", each item is its own point, in list order; Count and Average group items by
    /// label. Average North 5.3 comes from 16 units over 3 items (see the GroupSum and Count
    /// cases), 16/3 = 5.33 shown with one decimal place; South gives 16/2 = 8 and East 9/1 = 9.
    /// </summary>
    [Theory]
    [InlineData("none", "Units", "Product", "", "Widget=10|Gadget=4|Gadget=6|Widget=9|Widget=12|Gizmo=0")]
    [InlineData("Count", "Units", "Region", "", "North=3|South=2|East=1")]
    [InlineData("Average", "Units", "Region", "decimalplaces=1", "North=5.3|South=8|East=9")]
    public void AggregationMakesThePoints(string aggregation, string dataField, string labelField, string options, string points)
    {
      string html = Site.Chart("ListName=\"Sales\" DataField=\"" + dataField + "\" LabelField=\"" + labelField + "\" AggregationType=\"" + aggregation + "\" Options=\"" + options + "\"");
      Assert.Equal(points, Points(html));
    }

    [Fact]
    public void GroupSumChartsSeveralSeriesByGroup()
    {
      string html = Site.Chart("ListName=\"Sales\" DataField=\"Units;Amount|Revenue\" LabelField=\"Region\" AggregationType=\"GroupSum\" ChartType=\"VerticalBar\"");
      // DataField splits series on ';', and 'Amount|Revenue' gives the Amount column the header
      // Revenue; each series gets an annotation column, which is null in the rows.
      Assert.Contains("[['Series','Units',{role:'annotation'},'Revenue',{role:'annotation'}],", html);
      Assert.Contains("['North',16,null,195.75,null],\n   ['South',16,null,280,null],\n   ['East',9,null,150,null],\n  ]);", html);
    }

    [Fact]
    public void TableShowsEachSeriesPerLabel()
    {
      string html = Site.Chart("ListName=\"Sales\" DataField=\"Units;Amount\" LabelField=\"Region\" AggregationType=\"Sum\" ChartType=\"Table\"");
      Assert.Contains("<th class=AECHheader style='background:black;color:white'>Region</th><th class=AECHheader style='background:black;color:white'>Units</th>", html);
      Assert.Contains("<td class=AECHgroup>South</td><td align=right class=AECHseries1>16</td><td align=right class=AECHseries2>280</td></tr>", html);
      // With a single series, the South row has one value cell, numbered series1.
      html = Site.Chart("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Region\" AggregationType=\"Sum\" ChartType=\"Table\"");
      Assert.Contains("<td class=AECHgroup>South</td><td align=right class=AECHseries1>280</td></tr>", html);
    }

    [Fact]
    public void ListTextStaysTextInTheScript()
    {
      string archive = "SiteName=\"Archive\" ListName=\"Sales\" LabelField=\"Product\" ";
      Assert.Contains("['Miller\\u0027s',100,null,100,null],", Site.Chart(archive + "AggregationType=\"Sum\" DataField=\"Amount;Amount\""));
      Assert.Contains("['Miller\\u0027s',100,null,100,null],", Site.Chart(archive + "AggregationType=\"GroupSum\" DataField=\"Amount;Amount\""));
      Assert.Contains("data.setValue(0, 2, 'Miller\\u0027s: 100');", Site.Chart(archive + "AggregationType=\"Sum\" DataField=\"Amount\" ChartType=\"Sparkline\""));
      Assert.Contains("'Miller%27s':'red'", Site.Chart(archive + "AggregationType=\"Sum\" DataField=\"Amount\" ChartType=\"Pie\" ChartColor=\"Miller=red\""));
    }

    [Fact]
    public void UrlTextStaysTextInThePage()
    {
      string html = Site.Get("Default.aspx", "title=Bob's+%5C+Sales&verticalaxis=Amount+(1'000)&color='navy'&ifr='1'&bgc='white'");
      Assert.Contains("title: 'Bob\\u0027s \\\\ Sales',", html);
      Assert.Contains("vAxis: {title:'Amount (1\\u0027000)'", html);
      Assert.Contains("titleTextStyle: {color:'\\u0027navy\\u0027',", html);
      Assert.Contains("getElementById('AEIF_\\u00271\\u0027')", html);
      Assert.Contains("backgroundColor: '\\u0027white\\u0027',", html);
      Assert.Contains("UserAgent=x&amp;y|", Site.Get("Default.aspx", "aetrace=1&useragent=x%26y"));
    }

    [Fact]
    public void CommaCultureKeepsTheScriptNumbers()
    {
      // The page runs under de-DE, whose decimal separator is a comma, yet the script must keep
      // 0.0755 with a dot; that value matches North's 16 units over 16 + 195.75.
      string german = "System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(\"de-DE\");";
      Assert.Contains("['North',0.0755", Site.Chart("ListName=\"Sales\" DataField=\"Units;Amount\" LabelField=\"Region\" AggregationType=\"GroupSum\" Options=\"grouppercent=1\"", "", german));
      Assert.Equal("North=45.75|South=130.00|East=0.00", Points(Site.Chart("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Region\" AggregationType=\"Sum\" ChartType=\"Sparkline\"", "", german)));
    }

    [Fact]
    public void ItemsComeFromTheWebViewAndCaml()
    {
      // Without AggregationType, each item of the Big Sales view is a point; the CAML option
      // narrows the items to North ones under 100, and SiteName reads the Archive web's own Sales
      // list.
      Assert.Equal("South=200|East=150|North=120.5", Points(Site.Chart("ListName=\"Sales\" ViewName=\"Big Sales\" DataField=\"Amount\" LabelField=\"Region\"")));
      Assert.Equal("North=45.25|North=30", Points(Site.Chart("ListName=\"Sales\" ViewName=\"Big Sales\" DataField=\"Amount\" LabelField=\"Region\" Options=\"caml=<Where><And><Eq><FieldRef Name='Region'/><Value Type='Text'>North</Value></Eq><Lt><FieldRef Name='Amount'/><Value Type='Currency'>100</Value></Lt></And></Where>\"")));
      Assert.Equal("West=100", Points(Site.Chart("SiteName=\"Archive\" ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Region\" AggregationType=\"Sum\"")));
    }

    [Fact]
    public void TileModeShowsTheEvaluationBanner()
    {
      // With wp=1 and w=500 the script width is 534 and the banner shows; the plain page has no
      // banner.
      string html = Site.Get("Default.aspx", "wp=1&w=500");
      Assert.Contains("width: 534,", html);
      Assert.Contains("Evaluation Version", html);
      Assert.DoesNotContain("Evaluation Version", Site.Get("Default.aspx"));
    }

    [Fact]
    public void LicenceRefusesAKeyAndEndsTheEvaluation()
    {
      string html = Site.Chart("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Region\" LicenseKey=\"ABCD-1234\"");
      Assert.Contains("The License Key entered is not valid.", html);
      Assert.DoesNotContain("drawChart", html);
      // An InstallDate 30 days back ends the evaluation, while 29 days back still draws, so the
      // period ends between those two days.
      html = Site.Chart("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Region\"", "", "Chart.InstallDate = DateTime.Today.AddDays(-30);");
      Assert.Contains("The evaluation period of the Chart Web Part has expired.", html);
      Assert.DoesNotContain("drawChart", html);
      html = Site.Chart("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Region\"", "", "Chart.InstallDate = DateTime.Today.AddDays(-29);");
      Assert.Contains("drawChart", html);
    }

    [Fact]
    public void ToolPaneShowsTheEditorPart()
    {
      // ToolPaneView=2 puts SPContext's form mode in Edit, so the zone renders the part's editor
      // parts, where the version line appears.
      Assert.Contains("<span style='color:gray'>Version 1.0.65</span>", Site.Get("Default.aspx", "ToolPaneView=2"));
      Assert.DoesNotContain("Version 1.0.65", Site.Get("Default.aspx"));
    }

    [Theory]
    [InlineData("DataField=\"Amount\" LabelField=\"Region\"", "Please enter a List Name")]
    [InlineData("ListName=\"Sales\" DataField=\"Amount\" LabelField=\"Seller\"", "Column 'Seller' does not exist.")]
    public void AConfigurationMistakeIsShown(string attributes, string message)
    {
      string html = Site.Chart(attributes);
      Assert.Contains(message, html);
      Assert.DoesNotContain("drawChart", html);
    }
  }
}
