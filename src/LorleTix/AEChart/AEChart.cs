/*
 * Renders a SharePoint list as a chart drawn in the browser by the Google Charts loader, or as a
 * plain HTML table. CreateChildControls parses the pipe-separated options and the
 * semicolon-separated search filter definition into working fields and builds a filter bar of text
 * boxes, dropdowns and date pickers. OnPreRender then runs LoadData, which reads the list items,
 * keeps those that pass every filter and folds them into label groups and per-series value
 * strings. RenderContents turns those strings into a JavaScript block and a target div, collects
 * them in lit and hands them to WriteOutput. Web part connections supply extra filter values
 * through SetConnectionInterface and SetConsumerFilterConnection before loading, and the trace
 * flag appends a debug list kept in dmp.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Collections.Generic;
using System.Web;

namespace LorleTix
{
  /// <summary>
  /// Saved settings live in the Personalizable properties. Everything parsed from options or the
  /// query string sits in private fields that are rebuilt on every request. The lifecycle order
  /// therefore matters: CreateChildControls creates the filter controls, LoadData in OnPreRender
  /// reads them, and RenderContents reads the group strings that LoadData built.
  /// </summary>
  public class AEChart : System.Web.UI.WebControls.WebParts.WebPart
  {
    /// <summary>
    /// Backing fields for the editable properties. The defaults here (320 by 240 pixels, black
    /// font, legend at the bottom) apply until a page editor saves other values.
    /// </summary>
    protected string _SiteName="";
    protected string _ListName="";
    protected string _ViewName="";
    protected string _DataField="";
    protected string _LabelField="";
    protected AggregationTypes _AggregationType;
    protected ChartTypes _ChartType;
    protected string _ChartTitle="";
    protected int _ChartWidth=320;
    protected int _ChartHeight=240;
    protected string _ChartColor="";
    protected string _BGColor="";
    protected string _FontColor="black";
    protected LegendPositions _ChartLegend=LegendPositions.bottom;
    protected string _HAxisLabel = "";
    protected string _VAxisLabel = "";
    protected bool _CenterChart = false;
    protected string _SearchFilter = "";
    protected string _Footer = "";
    protected string _Options = "";
    protected string _LicenseKey = "";
    protected DateTime _InstallDate;

    /// <summary>
    /// Controls how LoadData folds items that share a label. none gives every item its own row even
    /// when labels repeat. Count charts the number of items per label, Sum adds the data columns,
    /// and Average divides that sum by the item count. GroupSum sums like Sum but sets groupBy to
    /// 1, so multi-series charts are built from the per-group rows in GroupData.
    /// </summary>
    public enum AggregationTypes
    {
      none,
      Count,
      Sum,
      GroupSum,
      Average,
    }

    /// <summary>
    /// Table renders an HTML table. VerticalBar and VerticalStackedBar map to ColumnChart, the
    /// horizontal kinds to BarChart, and Line and Sparkline to LineChart. Pie, Pie3D, Donut and any
    /// type without its own branch fall through to PieChart, with is3D or pieHole added to the
    /// options.
    /// </summary>
    public enum ChartTypes
    {
      Pie,
      Pie3D,
      Donut,
      Line,
      VerticalBar,
      HorizontalBar,
      VerticalStackedBar,
      HorizontalStackedBar,
      Area,
      CombinedBarLine,
      Table,
      Scatter,
      Bubble,
      Sparkline
    }

    /// <summary>
    /// top, bottom, left and right pass through as Google legend positions. inside is emitted as
    /// 'in', labeled also turns off pie slice text, and none hides the legend. Every position
    /// except left, right and none also widens the chart by the gap computed in RenderContents.
    /// </summary>
    public enum LegendPositions
    {
      top,
      bottom,
      left,
      right,
      inside,
      none,
      labeled
    }

    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Site Name")]
    [WebDescription("Enter the name of the site")]
    public string SiteName { get { return _SiteName; } set { _SiteName = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("List Name")]
    [WebDescription("Enter the name of the list")]
    public string ListName { get { return _ListName; } set { _ListName = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("View Name")]
    [WebDescription("Enter the name of the List View (optional)")]
    public string ViewName { get { return _ViewName; } set { _ViewName = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Data List Column Name")]
    [WebDescription("Enter the name of the list column containing the chart data values to be mapped")]
    public string DataField { get { return _DataField; } set { _DataField = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Label List Column Name")]
    [WebDescription("Enter the name of the list column containing the chart labels")]
    public string LabelField { get { return _LabelField; } set { _LabelField = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Aggregation Type")]
    [WebDescription("Select a data aggregation type")]
    public AggregationTypes AggregationType { get { return _AggregationType; } set { _AggregationType = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Chart Type")]
    [WebDescription("Select a chart type")]
    public ChartTypes ChartType { get { return _ChartType; } set { _ChartType = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Chart Title")]
    [WebDescription("Enter the title of chart")]
    public string ChartTitle { get { return _ChartTitle; } set { _ChartTitle = value; } }
    /// <summary>
    /// A value of 0 or below leaves the width option out of the generated chart options, so the
    /// library sizes the chart from its container. In tile mode the w query value replaces it.
    /// </summary>
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Chart Width (px)")]
    [WebDescription("Enter the Chart width in pixels. Enter '0' to ues the available zone width")]
    public int ChartWidth { get { return _ChartWidth; } set { _ChartWidth = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Chart Height (px)")]
    [WebDescription("Enter the Chart height in pixels")]
    public int ChartHeight { get { return _ChartHeight; } set { _ChartHeight = value; } }
    /// <summary>
    /// Comma-separated list emitted as the colors array. An entry written as text=color also
    /// becomes a token, and a row whose label starts with that text gets that colour. For example,
    /// 'Open=red,Closed=green' colours a label 'Open items' red.
    /// </summary>
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Chart Color")]
    [WebDescription("Chart color (enter an #RRGGBB or an HTML color value)")]
    public string ChartColor { get { return _ChartColor; } set { _ChartColor = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Chart Background Color")]
    [WebDescription("optional Chart background color (enter an #RRGGBB or an HTML color value)")]
    public string BGColor { get { return _BGColor; } set { _BGColor = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Chart Font Color")]
    [WebDescription("Chart font color (enter an #RRGGBB or an HTML color value)")]
    public string FontColor { get { return _FontColor; } set { _FontColor = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Chart Legend Position")]
    [WebDescription("Select the position of the chart legend")]
    public LegendPositions ChartLegend { get { return _ChartLegend; } set { _ChartLegend = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Horizontal Axis Label")]
    [WebDescription("optional axis label for the X axis")]
    public string HAxisLabel { get { return _HAxisLabel; } set { _HAxisLabel = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Vertical Axis Label")]
    [WebDescription("optional axis label for the Y axis")]
    public string VAxisLabel { get { return _VAxisLabel; } set { _VAxisLabel = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Center Chart")]
    [WebDescription("Horizontally center the chart in the available space")]
    public bool CenterChart { get { return _CenterChart; } set { _CenterChart = value; } }
    /// <summary>
    /// Semicolon-separated filter definitions, parsed in CreateChildControls. A leading @ makes a
    /// dropdown, # a date picker and $ a connection-fed filter; anything else becomes a text box.
    /// SetConsumerFilterConnection reads this property directly, so a searchfilter query value used
    /// in tile mode does not change the parameters offered to filter providers.
    /// </summary>
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Search Filter(s)")]
    [WebDescription("Enter the List column name(s) for interactive searching")]
    public string SearchFilter { get { return _SearchFilter; } set { _SearchFilter = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Footer")]
    [WebDescription("optionally display a custom footer text below the chart")]
    public string Footer { get { return _Footer; } set { _Footer = value; } }
    /// <summary>
    /// Pipe-separated key=value pairs such as 'annotate=1|sort=desc|cache=60'. Keys are matched
    /// case-insensitively in CreateChildControls, and unknown keys are ignored. In tile mode an
    /// options query value replaces this text entirely.
    /// </summary>
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("Options")]
    [WebDescription("Enter additional web part options as needed")]
    public string Options { get { return _Options; } set { _Options = value; } }
    [WebBrowsable(true), Personalizable]
    [WebDisplayName("License Key")]
    [WebDescription("Enter your Product License Key")]
    public string LicenseKey { get { return _LicenseKey; } set { _LicenseKey = value; } }
    /// <summary>
    /// Hidden from the editor. OnPreRender sets it to today while it still holds DateTime.MinValue
    /// and compares the current day against it.
    /// </summary>
    [WebBrowsable(false), Personalizable]
    [WebDisplayName("Install Date")]
    public DateTime InstallDate { get { return _InstallDate; } set { _InstallDate = value; } }
    public static string licenseInfo = "";

    /// <summary>
    /// Last value received over a field connection. It starts as an empty string and is only ever
    /// replaced by non-null values. GetFilterValues uses it for a $ filter that got no values from
    /// filter providers.
    /// </summary>
    private string myConnField = "";

    /// <summary>
    /// Callback handed to the provider's GetFieldValue. Null and DBNull leave the previous value in
    /// place, and the cast expects the provider to deliver a string.
    /// </summary>
    private void ReceiveField(object objField)
    {
      if (trace) { dmp += "<li>ReceiveField";}
      if ((objField != null) && !(objField is System.DBNull))
      {
        myConnField = (string)objField;
        if (trace) {dmp += "|Value=" + HttpUtility.HtmlEncode(myConnField) + "<br>";}
      }
    }

    private IWebPartField myProvider;

    /// <summary>
    /// Consumer end of a field connection. It keeps the provider and asks for its value at once;
    /// the value arrives through ReceiveField and must be there before OnPreRender runs LoadData.
    /// </summary>
    [ConnectionConsumer("Field")]
    public void SetConnectionInterface(IWebPartField provider)
    {
      myProvider = provider;
      if (trace) {dmp += "<li>SetConnectionInterface<br>";}
      provider.GetFieldValue(ReceiveField);
    }

    /// <summary>
    /// Every connected filter provider, in connection order. GetFilterValues flattens their
    /// parameter values into the filterConnection arrays.
    /// </summary>
    List<IFilterValues> filterProviders = new List<IFilterValues>();

    /// <summary>
    /// Called once per filter connection. For each $ entry in the saved SearchFilter it registers a
    /// parameter named after the entry, minus the $ and minus one trailing comparison suffix, so
    /// '$Region&gt;=' offers 'Region'. GetFilterValues later matches the provider's ParameterName
    /// against the filter column of the same name.
    /// </summary>
    [ConnectionConsumer("Filter Values", "AESimpleChartFilterValuesProvider", AllowsMultipleConnections = true)]
    public void SetConsumerFilterConnection(IFilterValues filterProvider)
    {
      dmp += "<li><b>Set Consumer Filter Connection</b>";
      filterProviders.Add(filterProvider);
      if (filterProvider != null)
      {
        List<ConsumerParameter> parameters = new List<ConsumerParameter>();
        foreach (string ff in _SearchFilter.Split(';'))
        {
          if (ff.StartsWith("$"))
          {
            string filter = ff.Substring(1);
            if (filter.EndsWith(">"))
            {
              filter = filter.Substring(0, (filter.Length - 1));
            }
            else if (filter.EndsWith("<"))
            {
              filter = filter.Substring(0, (filter.Length - 1));
            }
            else if (filter.EndsWith(">="))
            {
              filter = filter.Substring(0, (filter.Length - 2));
            }
            else if (filter.EndsWith("<="))
            {
              filter = filter.Substring(0, (filter.Length - 2));
            }
            else if (filter.EndsWith("=="))
            {
              filter = filter.Substring(0, (filter.Length - 2));
            }
            dmp += "<br>Setting:" + filter;
            // Accepting single, multiple and all-values lets one provider send several values.
            // PassesFilters treats several values for one filter as alternatives.
            parameters.Add(new ConsumerParameter(filter, ConsumerParameterCapabilities.SupportsSingleValue | ConsumerParameterCapabilities.SupportsMultipleValues | ConsumerParameterCapabilities.SupportsAllValue));
          }
        }
        filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(parameters));
      }
    }

    /// <summary>
    /// Returns a collection holding one MyEditor part. Its ID is this web part's ID plus
    /// '_editorPart', for example 'WebPart3_editorPart', so each web part on a page gets a distinct
    /// editor ID.
    /// </summary>
    public override EditorPartCollection CreateEditorParts()
    {
      ArrayList editorParts = new ArrayList();
      MyEditor editor = new MyEditor();
      editor.ID = this.ID + "_editorPart";
      editorParts.Add(editor);
      return new EditorPartCollection(editorParts);
    }

    private bool trace;
    /// <summary>
    /// Parallel per-filter arrays indexed by the filter position j. sFilter holds the column name
    /// with its @, # or $ prefix, and sPreset holds the preset value. sSorted holds '0', '1' or '2'
    /// for unsorted, ascending or descending dropdown items. sCompar holds the comparison operator,
    /// or an empty string for equality, and sNoBlnk holds '1' when the dropdown has no blank first
    /// entry.
    /// </summary>
    private string[] sFilter;
    private string[] sPreset;
    private string[] sSorted;
    private string[] sCompar;
    private string[] sNoBlnk;
    private int cacheDuration;
    private bool isDisabled;
    private int cascadedFilters;
    private int nbrFilterConnections;
    private int SPVersion;
    private string[] dataSeries;
    private string[] seriesAlias;
    private bool hasInteractiveFilters;
    /// <summary>
    /// Number of items that passed the filters and were charted. It drives hasData and the footer's
    /// {count} placeholder.
    /// </summary>
    private int totalCount;
    /// <summary>
    /// Stays 0 unless the aggregation is GroupSum. GroupSum sets it to 1, which makes
    /// RenderContents build multi-series rows from GroupData instead of from the per-series data
    /// string.
    /// </summary>
    private int groupBy;
    private bool dataColumnIsCurrency;
    private bool isTile;
    private LegendPositions chartLegend;
    private bool annotate;
    private bool annotateInside;
    private bool suppressZeroes;
    /// <summary>
    /// Working copy of the ChartType property, refreshed in OnPreRender. RenderContents reads only
    /// this copy.
    /// </summary>
    private ChartTypes chartType = ChartTypes.Pie;
    private int Licensed = 0;
    private bool isSPFx;
    private bool trendline;
    private bool hasData;

    private Button FilterButton;

    /// <summary>
    /// Has no work of its own. The click only causes a postback, and the new filter values are read
    /// from the controls when LoadData runs in OnPreRender.
    /// </summary>
    protected void FilterButton_Click(object sender, EventArgs e)
    {
      dmp += "<li><b>FilterButtonClicked</b>";
    }

    /// <summary>
    /// Runs before OnPreRender and must create the filter controls on every request, postbacks
    /// included, so their posted values and view state reach them before GetFilterValues reads
    /// them. It returns at once when the AEdisabled query value is 1 or the title ends with
    /// '/disabled'; OnPreRender and RenderContents also stop on isDisabled.
    /// </summary>
    protected override void CreateChildControls()
    {
      isDisabled = ((HttpContext.Current.Request.QueryString["AEdisabled"] == "1") || (this.Title.EndsWith("/disabled")));
      if (isDisabled) {return;}

      dmp += "<li><b>CreateChildControls</b>";
      base.CreateChildControls();

      // The counter is static, so every instance in the process shares it and it keeps growing
      // across requests. The modulo keeps IDs short: count 107 gives 'AEchart7' and
      // 'AEChartFilter107'.
      AEChartInstanceCounter += 1;
      wpInstance = "AEchart" + AEChartInstanceCounter % 100;
      filterID = "AEChartFilter" + AEChartInstanceCounter % 1000;
      // A non-empty ifr query value marks rendering inside an iframe. WriteOutput then resizes the
      // parent's iframe, and the chart container takes 100% width.
      isSPFx = !string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]);
      if (HttpContext.Current.Request.QueryString["aetrace"] != null)
      {
        // Int32.Parse throws on a non-numeric aetrace value, and any non-zero value turns tracing
        // on. RenderContents also compares aetrace with 2; the default of 9999 keeps that
        // comparison from stopping rendering when no aetrace value is given.
        aetrace = Int32.Parse(HttpContext.Current.Request.QueryString["aetrace"]);
        if (aetrace != 0) {trace = true;}
      }

      string wpClass = "";
      bool noCompare = false;
      bool submitNoSubmit = false;
      // A wp query value switches to tile mode. In tile mode the cache, options, searchfilter,
      // colors, w, h and height query values override saved settings.
      isTile = (HttpContext.Current.Request.QueryString["wp"] != null);

      if (isTile)
      {
        if (HttpContext.Current.Request.QueryString["cache"] != null)
        {
          cacheDuration = Int32.Parse(HttpContext.Current.Request.QueryString["cache"]);
        }
      }

      string options = _Options;
      if (isTile)
      {
        if (HttpContext.Current.Request.QueryString["options"] != null)
        {
          options = HttpContext.Current.Request.QueryString["options"];
        }
      }

      // Each entry is split at its first '=', so 'chartoptions=a:1' keeps 'a:1' as its value. An
      // entry with no '=', or one starting with '=', gets an empty value. Later entries overwrite
      // earlier ones. Int32.Parse on cache, cascadedfilters, smoothing, combinedbars, framewidth
      // and decimalplaces throws on non-numeric text, and nothing here catches it.
      foreach (string opt in options.Split('|'))
      {
          string token = opt;
          string value = "";
          int ieq = token.IndexOf("=");
          if (ieq > 0)
          {
              value = token.Substring(ieq + 1);
              token = token.Substring(0, ieq);
          }
          switch (token.ToLower())
          {
              case "labels":
                  suppressLabels = value;
                  break;
              case "labelcompare":
                  noCompare = (value == "0");
                  break;
              case "labelformat":
                  labelFormat = value;
                  break;
              case "wpclass":
                  wpClass = value;
                  break;
              case "caml":
                  customCaml = value;
                  break;
              case "cache":
                  cacheDuration = Int32.Parse(value);
                  break;
              case "cascadedfilters":
                  cascadedFilters = Int32.Parse(value);
                  break;
              case "subtype":
                  subType = value;
                  break;
              // Any value other than '1' loads the chart loader over http; the default scheme is
              // https.
              case "https":
                  if (value != "1")
                  {
                    https = "http";
                  }
                  break;
              case "header":
                  header = value;
                  break;
              case "numberformat":
                  numberFormat = value;
                  break;
              case "percentformat":
                  percentFormat = value;
                  break;
              case "gridcolor":
                  gridColor = value;
                  break;
              case "labelfontsize":
                  labelFontSize = value;
                  break;
              case "axislabelfontsize":
                  axisLabelFontSize = value;
                  break;
              case "legendfontsize":
                  legendFontSize = value;
                  break;
              case "chartoptions":
                  chartOptions = value;
                  break;
              case "axisformat":
                  axisFormat = value;
                  break;
              case "axisextra":
                  axisExtra = value;
                  break;
              case "tipvalue":
                  tipValue = value;
                  break;
              case "locale":
                  locale = value;
                  break;
              case "chartheight":
                  chartAreaHeight = value;
                  break;
              case "chartwidth":
                  chartAreaWidth = value;
                  break;
              // '1' draws value annotations kept outside the bars, and '2' draws them allowed
              // inside (alwaysOutside false). Any other value turns annotations off but leaves
              // annotateInside as an earlier entry set it.
              case "annotate":
                  annotate = (value == "1" || value == "2");
                  if (value == "2")
                  {
                    annotateInside = true;
                  }
                  break;
              case "pointsize":
                  pointSize = value;
                  break;
              case "ymax":
                  viewWindowMax = value;
                  break;
              case "suppresszeroes":
                  suppressZeroes = (value == "1");
                  break;
              case "tooltips":
                  tooltips = (value == "1");
                  break;
              case "fontname":
                  fontName = value;
                  break;
              case "fontsize":
                  fontSize = value;
                  break;
              case "italic":
                  italic = (value == "1");
                  break;
              case "bold":
                  bold = (value == "1");
                  break;
              case "chartarea":
                  chartArea = value;
                  break;
              case "submitbehavior":
                  submitNoSubmit = (value == "1");
                  break;
              case "piehole":
                  pieHole = value;
                  break;
              case "sort":
                  sort = value;
                  break;
              // Also replaces chartOptions with a first-series trendline, so a chartoptions entry
              // placed before trendline is lost while one placed after it wins. With a trendline
              // the label column becomes numeric, so labels must be numbers.
              case "trendline":
                  trendline = (value == "1");
                  chartOptions = "trendlines:{0:{}}";
                  break;
              case "nodata":
                  noData = value;
                  break;
              case "titlefontsize":
                  titleFontSize = value;
                  customTitleFontSize = true;
                  break;
              case "smoothing":
                  smoothFactor = Int32.Parse(value);
                  break;
              case "combinedbars":
                  combiBars = Int32.Parse(value);
                  break;
              // 'currentuser' and 'currentusermail' become the signed-in user's display name or
              // e-mail. The result is compared with row labels to pick highlightColor. The text
              // appended to value only feeds the trace line below.
              case "highlight":
                  highlightValue = value;
                  if (value == "currentuser")
                  {
                    highlightValue = SPContext.Current.Web.CurrentUser.Name;
                  }
                  else if (value == "currentusermail")
                  {
                    highlightValue = SPContext.Current.Web.CurrentUser.Email;
                  }
                  value += "|" + highlightValue;
                  break;
              case "highlightcolor":
                  highlightColor = value;
                  break;
              case "framewidth":
                  frameWidth = Int32.Parse(value);
                  break;
              case "decimalplaces":
                  decimalPlaces = Int32.Parse(value);
                  break;
              case "version":
                  chartVersion = value;
                  break;
              case "annotationformat":
                  annotationFormat = value;
                  break;
              case "grouppercent":
                  groupPercent = (value == "1");
                  break;
              case "trace":
                  trace = (value == "1");
                  break;
              case "css":
                  cssStyle = value;
                  break;
          }
          dmp += "<li>Option " + token + "=" + value;
      }
    
      // A wpclass option replaces the default CSS classes entirely rather than adding to them.
      if (!string.IsNullOrEmpty(wpClass))
      {
        CssClass = wpClass;
      }
      else
      {
        CssClass = "AECH AEWebpart";
      }

      // A useragent query value replaces the real user agent, and the Chrome test below then uses
      // that value.
      string ua = HttpContext.Current.Request.UserAgent.ToLower();
      if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["useragent"]))
      {
        ua = HttpContext.Current.Request.QueryString["useragent"];
      }
      bool isChrome = (ua.Contains("chrome/"));
      if (trace)
      {
        dmp += "<li>UserAgent=" + HttpUtility.HtmlEncode(ua) + "|Chrome=" + isChrome;
      }

      searchFilter = _SearchFilter;
      if (isTile)
      {
        if (HttpContext.Current.Request.QueryString["searchfilter"] != null)
        {
          searchFilter = HttpContext.Current.Request.QueryString["searchfilter"];
        }
      }

      if (!string.IsNullOrEmpty(searchFilter))
      {
        // A leading '!' sets noCount, which in table layout makes the filter button the form's
        // default button in any browser. The /style=, /reset= and /search= suffixes are cut off in
        // that order, each taking the rest of the string, so they must be written as
        // '/search=Go/reset=Clear/style=...'. For example, 'Title/search=Find/style=color:red'
        // leaves the filter 'Title', the button text 'Find' and the style 'color:red'.
        bool noCount = false;
        if (searchFilter.StartsWith("!"))
        {
          noCount = true;
          searchFilter = searchFilter.Substring(1);
        }

        string style = "background-color:#ececec; width:100%; line-height:22px; padding-left:0px; padding-top:3px; padding-bottom:3px; padding-right:0px; margin-top:5px; margin-bottom:3px";
        if (searchFilter.Contains("/style="))
        {
          int ist = searchFilter.IndexOf("/style=");
          style = searchFilter.Substring(ist + 7);
          searchFilter = searchFilter.Substring(0, ist);
        }
        if (searchFilter.Contains("/reset="))
        {
          int ist = searchFilter.IndexOf("/reset=");
          refreshButton = searchFilter.Substring(ist + 7);
          searchFilter = searchFilter.Substring(0, ist);
        }

        string sBtn = "Search";
        if (searchFilter.Contains("/search="))
        {
          int isr = searchFilter.IndexOf("/search=");
          sBtn = searchFilter.Substring(isr + 8);
          searchFilter = searchFilter.Substring(0, isr);
        }

        // The table layout, which also brings the Search button, is used when the first entry or
        // any later one starts with '#', that is, whenever a date picker is present. Otherwise the
        // filters sit in a paragraph, and text boxes and dropdowns post back on change.
        bool useTable = (searchFilter.StartsWith("#") || searchFilter.Contains(";#"));
        if (useTable)
        {
          this.Controls.Add(new LiteralControl("<table class=AEChartFilter id=" + filterID + " style='" + style + "'>"));
        }
        else
        {
          this.Controls.Add(new LiteralControl("<p class=AEChartFilter id=" + filterID + " style='" + style + "'>&nbsp;"));
        }
        // Split five times so each parallel array starts with one slot per entry. The loop below
        // overwrites every slot of all five arrays.
        sFilter = searchFilter.Split(';');
        sPreset = searchFilter.Split(';');
        sSorted = searchFilter.Split(';');
        sCompar = searchFilter.Split(';');
        sNoBlnk = searchFilter.Split(';');
        // Each entry is peeled from the outside in: the width after ':', a leading '¬', a date
        // preset in braces, '=preset', a trailing '!', then '^' or '¬', then the comparison.
        // '@Status^!:150' gives width 150, no blank item, ascending sort and a dropdown labelled
        // 'Status:'. '#Due>={today}' gives a date picker preset to today with the comparison '>='.
        for (int j = 0; j < sFilter.Length; j++)
        {
          string srchF = sFilter[j];
          int fWidth = 0;
          string preset = "";
          bool noLabel = false;
          if (srchF.Contains(":"))
          {
            int ico = srchF.IndexOf(":");
            string sW = srchF.Substring(ico + 1);
            // When the text after ':' is not a whole number, the colon stays in the name, so a
            // column name such as 'A:B' is kept intact.
            if (Int32.TryParse(sW, out fWidth))
            {
              srchF = srchF.Substring(0, ico);
            }
          }

          if (srchF.StartsWith("¬"))
          {
            noLabel = true;
            srchF = srchF.Substring(1);
          }
          
          // The brace preset is cut at the first '{', so it must be the last part of the entry.
          // Only date pickers act on these five keywords; a text box or dropdown would receive the
          // raw text as its preset.
          if (srchF.Contains("{today}") || srchF.Contains("{currentmonth}") || srchF.Contains("{nextmonth}") || srchF.Contains("{currentweek}")|| srchF.Contains("{nextweek}"))
          {
            int ico = srchF.IndexOf("{");
            preset = srchF.Substring(ico);
            srchF = srchF.Substring(0, ico);
          }
          
          // 'Field=value' sets a literal preset, and the extra checks keep the operators '>=',
          // '<=' and '==' from being read as presets. Date placeholders are filled from today:
          // 'Year={year}' presets the current year and '{lastyear}' the year before. '{month}' and
          // '{day}' give numbers without a leading zero, and '{monthname}' gives the month name in
          // the current culture.
          if (srchF.Contains("=")
              && !srchF.Contains(">=") 
              && !srchF.Contains("<=")
              && !srchF.Contains("=="))
          {
            int ico = srchF.IndexOf("=");
            preset = srchF.Substring(ico + 1);
            srchF = srchF.Substring(0, ico);

            if (preset.Contains("{year}"))
            {
              preset = preset.Replace("{year}", DateTime.Today.Year.ToString());
            }
            if (preset.Contains("{lastyear}"))
            {
              preset = preset.Replace("{lastyear}", DateTime.Today.AddYears(-1).Year.ToString());
            }
            if (preset.Contains("{month}"))
            {
              preset = preset.Replace("{month}", DateTime.Today.Month.ToString());
            }
            if (preset.Contains("{monthname}"))
            {
              preset = preset.Replace("{monthname}", DateTime.Today.ToString("MMMM", CultureInfo.CurrentCulture));
            }
            if (preset.Contains("{day}"))
            {
              preset = preset.Replace("{day}", DateTime.Today.Day.ToString());
            }
          }

          // The suffix checks run in a fixed order, so '!' must come after '^' or '¬', and both
          // must come after any comparison operator, as in 'Price>=^!'.
          srchF = srchF.TrimEnd();
          sNoBlnk[j] = "0";
          if (srchF.EndsWith("!"))
          {
            sNoBlnk[j] = "1";
            srchF = srchF.Substring(0, (srchF.Length - 1));
          }

          sSorted[j] = "0";
          if (srchF.EndsWith("^"))
          {
            sSorted[j] = "1";
            srchF = srchF.Substring(0, (srchF.Length - 1));
          }
          else if (srchF.EndsWith("¬"))
          {
            sSorted[j] = "2";
            srchF = srchF.Substring(0, (srchF.Length - 1));
          }

          sCompar[j] = "";
          string compSym = ":";
          // These are separate ifs, so each test sees the name left by the previous one. The label
          // shows the operator after the name, as in 'Amount >', and '==' displays as ' ='. With
          // labelcompare=0 the operator is dropped from the label but still applied.
          if (srchF.EndsWith(">"))
          {
            sCompar[j] = ">";
            srchF = srchF.Substring(0, (srchF.Length - 1));
            compSym = " >";
          }
          if (srchF.EndsWith("<"))
          {
            sCompar[j] = "<";
            srchF = srchF.Substring(0, (srchF.Length - 1));
            compSym = " <";
          }
          if (srchF.EndsWith(">="))
          {
            sCompar[j] = ">=";
            srchF = srchF.Substring(0, (srchF.Length - 2));
            compSym = " >=";
          }
          if (srchF.EndsWith("<="))
          {
            sCompar[j] = "<=";
            srchF = srchF.Substring(0, (srchF.Length - 2));
            compSym = " <=";
          }
          if (srchF.EndsWith("=="))
          {
            sCompar[j] = "==";
            srchF = srchF.Substring(0, (srchF.Length - 2));
            compSym = " =";
          }
          if (trace) {dmp += "<li>creating filter:" + srchF;}

          sFilter[j] = srchF;
          sPreset[j] = preset;
          if (useTable)
          {
            if (j == 0) {this.Controls.Add(new LiteralControl("<tr>"));}
            this.Controls.Add(new LiteralControl("<td class=AEChartFilterLabel style='width:10px;white-space:nowrap'>"));
          }
          Label sLabel = new Label();
          if (noLabel)
          {
            sLabel.Text = "<br>&nbsp;";
          }
          else if (j > 0)
          {
            sLabel.Text += "&nbsp;&nbsp;";
          }

          // An entry 'Column|Caption' filters on Column but shows Caption. Without a pipe the
          // label is the name minus its @ or # prefix. A $ prefix stays in the label text, but
          // that label is blanked further down.
          string searchLabel = srchF;
          if (trace) {dmp += "<li>Searchlabel=" + searchLabel;}
          bool hasAlt = false;
          if (searchLabel.Contains("|"))
          {
            int pipe = searchLabel.IndexOf("|");
            srchF = searchLabel.Substring(0, pipe);
            searchLabel = searchLabel.Substring(pipe + 1);
            sFilter[j] = srchF;
            hasAlt = true;
          }
          if (!hasAlt)
          {
            if (srchF.StartsWith("@") || srchF.StartsWith("#") ) {searchLabel = searchLabel.Substring(1);}
          }
          if (noCompare)
          {
            compSym = "";
          }
          sLabel.Text += searchLabel + compSym + "&nbsp;";
          sLabel.CssClass = "AEChartFilterLabel";
          // When the filter bar style begins with 'color:', that colour up to the first ';' is
          // applied to every label; 'color:#336699; padding:2px' gives #336699.
          // ColorTranslator.FromHtml throws on a value it cannot read.
          if (style.StartsWith("color:"))
          {
            string col = style.Substring(6);
            if (col.Contains(";"))
            {
              int ico = col.IndexOf(";");
              col = col.Substring(0, ico).Trim();
            }
            if (trace) {dmp += "<li>Label Color=" + col;}
            sLabel.ForeColor = ColorTranslator.FromHtml(col);
          }
          this.Controls.Add(sLabel);
          if (useTable)
          {
            this.Controls.Add(new LiteralControl("</td><td>"));
          }
          // One value list is added per entry, so comboValues indices line up with j even for
          // filters that are not dropdowns.
          comboValues.Add(new ArrayList());
          if (srchF.StartsWith("$"))
          {
            // A $ entry gets no input control; its values come from web part connections in
            // GetFilterValues. myConnField is never null here, so the label text is cleared.
            if (myConnField != null)
            {
              sLabel.Text = "";
            }
          }
          else if (srchF.StartsWith("@"))
          {
            // IDs use the entry position, e.g. 'AECHcombo2', so adding or removing an earlier
            // entry shifts which posted value each control receives. Items are bound later in
            // GetFilterValues, and the preset is applied only on the first request.
            combo[j] = new DropDownList();
            combo[j].ID = "AECHcombo" + j;
            combo[j].AutoPostBack = true;
            combo[j].CssClass = "ms-input AEGCDropdown";
            if (fWidth > 0)
            {
              combo[j].Width = Unit.Pixel(fWidth);
            }
            combo[j].EnableViewState = true;
            if ((preset != "") && (!this.Page.IsPostBack))
            {
                combo[j].SelectedValue = preset;
                if (trace) {dmp += "<li>Filter Preset=" + preset;}
            }
            this.Controls.Add(combo[j]);
            hasInteractiveFilters = true;
          }
          else if (srchF.StartsWith("#"))
          {
            hasInteractiveFilters = true;
            // View state is off, so the picker relies on its posted value, and presets apply only
            // on the first load. {currentweek} moves to Monday of the current week; on a Sunday it
            // moves to the following Monday, because Sunday's DayOfWeek is 0. {nextweek} adds
            // seven days to that.
            dtc[j] = new DateTimeControl();
            dtc[j].ID = "AECHdtc" + j;
            dtc[j].LocaleId = SPContext.Current.Web.Locale.LCID;
            dtc[j].DateOnly = true;
            dtc[j].EnableViewState = false;
            dtc[j].CssClassTextBox = "ms-input AECHdatebox";
            dtc[j].DatePickerFrameUrl = SPContext.Current.Site.Url + "/_layouts/iframe.aspx";
            dtcPreset[j] = preset;
            if (!this.Page.IsPostBack)
            {
              if (preset == "{today}") {dtc[j].SelectedDate = DateTime.Today;}
              else if (preset == "{currentmonth}") {dtc[j].SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);}
              else if (preset == "{nextmonth}") {dtc[j].SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);}
              else if (preset == "{currentweek}") {dtc[j].SelectedDate = DateTime.Today.AddDays(-(Int32)(DateTime.Today.DayOfWeek) + 1);}
              else if (preset == "{nextweek}") {dtc[j].SelectedDate = DateTime.Today.AddDays(-(Int32)(DateTime.Today.DayOfWeek) + 1 + 7);}
            }
            this.Controls.Add(dtc[j]);
          }
          else
          {
            // Text boxes post back on change. The width suffix sets Columns rather than pixels,
            // with 12 as the default. A non-null tbox[j] later makes Matches use a substring
            // search when no operator is given.
            tbox[j] = new TextBox();
            tbox[j].AutoPostBack = true;
            tbox[j].CssClass = "ms-input";
            tbox[j].Columns = 12;
            if (fWidth > 0)
            {
              tbox[j].Columns = fWidth;
            }
            if ((preset != "") && (!this.Page.IsPostBack))
            {
              tbox[j].Text = preset;
            }
            this.Controls.Add(tbox[j]);
            hasInteractiveFilters = true;
          }
          if (useTable)
          {
            this.Controls.Add(new LiteralControl("</td>"));
          }
        }
        // In table layout a Search button closes the row; its click handler does nothing because
        // the postback alone makes LoadData reread the controls. It becomes the form's default
        // button, so Enter submits it, when the search filter started with '!' or in Chrome
        // outside edit mode.
        if (useTable)
        {
          this.Controls.Add(new LiteralControl("<td width=80%>"));
          bool isEditMode = SPContext.Current.FormContext.FormMode == SPControlMode.Edit;
          FilterButton = new Button();
          FilterButton.ID = "FilterButton";
          FilterButton.Text = " " + sBtn + " ";
          FilterButton.CssClass = "UserButton AECHButton";
          FilterButton.Click += new EventHandler(FilterButton_Click);
          if (submitNoSubmit)
          {
            FilterButton.UseSubmitBehavior = false;
          }
          FilterButton.ValidationGroup = this.ID.ToString();
          this.Controls.Add(FilterButton);

          if ((noCount) || (isChrome && !isEditMode))
          {
            Page.Form.DefaultButton = FilterButton.UniqueID;
          }
          this.Controls.Add(new LiteralControl("</td>"));
        }
        // The /reset= text becomes a plain HTML button that reloads the current URL. The reload
        // drops posted filter values and brings the presets back.
        if (!string.IsNullOrEmpty(refreshButton))
        {
          this.Controls.Add(new LiteralControl("&nbsp;<input class='UserButton AECHButton' type='button' onclick='refreshAEGCpage()' value='" + refreshButton + "' />"));
          this.Controls.Add(new LiteralControl("<script type='text/javascript'>function refreshAEGCpage() {window.location.href = window.location.href;}</script>"));
        }
        if (useTable)
        {
          this.Controls.Add(new LiteralControl("</tr></table>"));
        }
        else
        {
          this.Controls.Add(new LiteralControl("</p>"));
        }
      }
    }

    /// <summary>
    /// Copies the chart settings into working fields, then either records a message in lic and
    /// skips loading, or runs LoadData. Any exception from loading, such as an unknown list, view
    /// or column name, becomes the text in lit, which RenderContents shows instead of the chart.
    /// </summary>
    protected override void OnPreRender(EventArgs e)
    {
      base.OnPreRender(e);
      if (isDisabled) {return;}

      if (trace) {dmp += "<li><b>PreRender</b>";}
      chartType = _ChartType;
      chartLegend = _ChartLegend;
      chartTitle = _ChartTitle;
      labelField = _LabelField;

      // MinValue, the default of an unset DateTime, is replaced by today before the 30-day
      // comparison below.
      if (_InstallDate == DateTime.MinValue)
      {
        _InstallDate = DateTime.Today;
      }
      if (!string.IsNullOrEmpty(_LicenseKey))
      {
        lic = "The License Key entered is not valid.";
      }
      else if (DateTime.Today >= _InstallDate.Date.AddDays(30))
      {
        lic = "The evaluation period of the Chart Web Part has expired. Please enter a valid License Key.";
      }
      if (trace) {dmp += "<li>InstallDate=" + _InstallDate.ToShortDateString() + "|Licensed=" + Licensed;}
      if (lic != "") {return;}

      try
      {
        LoadData();
      }
      catch (Exception ex)
      {
        lit = "Chart Web Part Error: " + ex.Message;
        if (trace) {dmp += "<li>" + ex.StackTrace;}
      }
    }

    /// <summary>
    /// Reads the list items, applies the filters and folds the remaining items into groups keyed by
    /// label text, in first-seen order. It produces GroupNames, GroupData (one comma list per group
    /// across series), labels (group names joined by '|') and data (one comma list per series,
    /// series joined by '|'). With series Amount;Cost and items A(1,2) and B(3,4), it yields
    /// GroupData ['1,2','3,4'], labels 'A|B' and data '1,3|2,4'.
    /// </summary>
    private void LoadData()
    {
      if (string.IsNullOrEmpty(_ListName))
      {
        lit = "Please enter a List Name in the web part properties.";
        return;
      }

      SPWeb web = SPContext.Current.Web;
      // A web opened through SiteName is disposed in finally. The context web must stay open, so
      // the comparison there decides which one gets disposed.
      if (!string.IsNullOrEmpty(_SiteName))
      {
        web = SPContext.Current.Site.OpenWeb(_SiteName);
      }
      try
      {
        // The list and view indexers throw when the title is not found, and OnPreRender turns that
        // into the error text. A custom CAML string replaces the view's query, while the view's
        // other settings stay.
        SPList list = web.Lists[_ListName];
        SPQuery query = new SPQuery();
        if (!string.IsNullOrEmpty(_ViewName))
        {
          query = new SPQuery(list.Views[_ViewName]);
        }
        if (!string.IsNullOrEmpty(customCaml))
        {
          query.Query = customCaml;
        }
        if (trace) {dmp += "<li>Query=" + HttpUtility.HtmlEncode(query.Query);}
        SPListItemCollection items = list.GetItems(query);

        // DataField 'Amount|Total Amount;Cost' gives the columns Amount and Cost with the legend
        // names Total Amount and Cost; without a pipe the alias is the column name. Only the first
        // column is checked for the currency type. That check widens the axis margin and switches
        // the axis format to currency.
        dataSeries = _DataField.Split(';');
        seriesAlias = _DataField.Split(';');
        for (int s = 0; s < dataSeries.Length; s++)
        {
          if (dataSeries[s].Contains("|"))
          {
            int pipe = dataSeries[s].IndexOf("|");
            seriesAlias[s] = dataSeries[s].Substring(pipe + 1);
            dataSeries[s] = dataSeries[s].Substring(0, pipe);
          }
        }
        dataColumnIsCurrency = (list.Fields[dataSeries[0]].Type == SPFieldType.Currency);

        // GetFilterValues must run before the loop because it also fills the dropdowns from all
        // items, unfiltered. Their choices therefore stay complete whatever is selected.
        ArrayList[] filterValues = GetFilterValues(items);
        List<int> counts = new List<int>();
        List<double[]> sums = new List<double[]>();
        foreach (SPListItem item in items)
        {
          if (!PassesFilters(item, filterValues)) {continue;}
          string label = ItemText(item[labelField]);
          // IndexOf finds the first group with the same label text. With aggregation none a new
          // group is appended every time, so repeated labels become separate rows.
          int g = GroupNames.IndexOf(label);
          if ((g < 0) || (_AggregationType == AggregationTypes.none))
          {
            GroupNames.Add(label);
            counts.Add(0);
            sums.Add(new double[dataSeries.Length]);
            g = GroupNames.Count - 1;
          }
          counts[g] += 1;
          for (int s = 0; s < dataSeries.Length; s++)
          {
            // Values that do not parse as invariant numbers add 0. For Count these sums are
            // ignored later.
            sums[g][s] += ItemNumber(item[dataSeries[s]]);
          }
          totalCount += 1;
        }

        string[] series = new string[dataSeries.Length];
        // Each group's value is computed once and appended both to its own comma list and to every
        // series list. counts[g] is at least 1, because a group is created only when an item joins
        // it, so Average never divides by zero. A group with items 2 and 5, Average and
        // decimalplaces=1 gives a sum of 7, a count of 2 and the value 3.5. mini keeps the
        // smallest final value for the sparkline offset.
        for (int g = 0; g < GroupNames.Count; g++)
        {
          string gdata = "";
          for (int s = 0; s < dataSeries.Length; s++)
          {
            double v = sums[g][s];
            if (_AggregationType == AggregationTypes.Count) {v = counts[g];}
            if (_AggregationType == AggregationTypes.Average) {v = v / counts[g];}
            if (decimalPlaces >= 0) {v = Math.Round(v, decimalPlaces);}
            if (v < mini) {mini = v;}
            if (s > 0) {gdata += ",";}
            if (g > 0) {series[s] += ",";}
            gdata += v.ToString(CultureInfo.InvariantCulture);
            series[s] += v.ToString(CultureInfo.InvariantCulture);
          }
          GroupData.Add(gdata);
          if (g > 0) {labels += "|";}
          labels += GroupNames[g];
        }
        // Values are written in the invariant culture, so decimals use '.', which the generated
        // JavaScript needs. ',' separates values within a series and '|' separates the series.
        data = string.Join("|", series);
        if (_AggregationType == AggregationTypes.GroupSum) {groupBy = 1;}
        hasData = (totalCount > 0);
        if (trace) {dmp += "<li>Items=" + items.Count + "|Charted=" + totalCount;}
      }
      finally
      {
        // Only a web opened above is disposed; the context web belongs to the request.
        if (web != SPContext.Current.Web) {web.Dispose();}
      }
    }

    /// <summary>
    /// Builds one value list per filter entry, read from that entry's control or, for $ entries,
    /// from connections. An empty list or an empty value lets everything through in PassesFilters.
    /// Connection values are first copied into fixed arrays of 15 slots, one slot per value across
    /// all providers, so more than 15 values throw.
    /// </summary>
    private ArrayList[] GetFilterValues(SPListItemCollection items)
    {
      foreach (IFilterValues provider in filterProviders)
      {
        if ((provider == null) || (provider.ParameterValues == null)) {continue;}
        foreach (string pv in provider.ParameterValues)
        {
          filterConnectionColumn[nbrFilterConnections] = provider.ParameterName;
          filterConnectionValues[nbrFilterConnections] = pv;
          nbrFilterConnections += 1;
        }
      }

      int nf = 0;
      if (sFilter != null) {nf = sFilter.Length;}
      ArrayList[] values = new ArrayList[nf];
      for (int j = 0; j < nf; j++)
      {
        values[j] = new ArrayList();
        // TrimStart removes every leading @, # or $ character, so '@Status' and '$Status' both
        // read the column Status.
        string column = sFilter[j].TrimStart('@', '#', '$');
        if (combo[j] != null)
        {
          ArrayList cv = (ArrayList)comboValues[j];
          foreach (SPListItem item in items)
          {
            string v = ItemText(item[column]);
            if ((v != "") && !cv.Contains(v)) {cv.Add(v);}
          }
          // '1' sorts ascending; '2' sorts and then reverses for descending. The blank entry is
          // inserted after sorting so it stays first, unless the entry ended with '!'. The list is
          // bound only on the first request, after which the dropdown keeps its items from view
          // state, so new list values appear only on a fresh load.
          if (sSorted[j] != "0") {cv.Sort();}
          if (sSorted[j] == "2") {cv.Reverse();}
          if (sNoBlnk[j] != "1") {cv.Insert(0, "");}
          if (!this.Page.IsPostBack)
          {
            combo[j].DataSource = cv;
            combo[j].DataBind();
          }
          values[j].Add(combo[j].SelectedValue);
        }
        else if (dtc[j] != null)
        {
          // The picked day is passed in sortable ISO form, which Matches parses back as a date. An
          // empty picker adds nothing and so filters nothing.
          if (!dtc[j].IsDateEmpty) {values[j].Add(dtc[j].SelectedDate.ToString("s"));}
        }
        else if (tbox[j] != null)
        {
          values[j].Add(tbox[j].Text);
        }
        else
        {
          // A $ entry takes every connection value whose parameter name equals its column. It
          // falls back to the field connection value only when none matched.
          for (int k = 0; k < nbrFilterConnections; k++)
          {
            if (filterConnectionColumn[k] == column) {values[j].Add(filterConnectionValues[k]);}
          }
          if ((values[j].Count == 0) && !string.IsNullOrEmpty(myConnField)) {values[j].Add(myConnField);}
        }
        if (trace) {dmp += "<li>Filter " + column + sCompar[j] + "=" + HttpUtility.HtmlEncode(string.Join(";", (string[])values[j].ToArray(typeof(string))));}
      }
      return values;
    }

    /// <summary>
    /// An item must pass every filter, while within one filter any value may match. A filter with
    /// no values, or whose value is the empty string such as the blank dropdown entry, passes every
    /// item. With Status values ['Open','Closed'] and Region value '', any item whose Status is
    /// Open or Closed passes.
    /// </summary>
    private bool PassesFilters(SPListItem item, ArrayList[] values)
    {
      for (int j = 0; j < values.Length; j++)
      {
        bool pass = (values[j].Count == 0);
        foreach (string f in values[j])
        {
          if (string.IsNullOrEmpty(f) || Matches(item[sFilter[j].TrimStart('@', '#', '$')], f, sCompar[j], tbox[j] != null))
          {
            pass = true;
          }
        }
        if (!pass) {return false;}
      }
      return true;
    }

    /// <summary>
    /// Text boxes without an operator do a case-insensitive substring search in the current
    /// culture. Otherwise the two sides are compared as invariant numbers if both parse, else as
    /// dates on the day only, else as case-insensitive strings, and the operator picks the test,
    /// with empty meaning equal. So '10' &gt; '9' holds numerically, even though as text '10' would
    /// sort before '9'.
    /// </summary>
    private bool Matches(object value, string filter, string compar, bool isTextBox)
    {
      string text = ItemText(value);
      if (isTextBox && (compar == ""))
      {
        return text.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
      }
      int c;
      double n1, n2;
      DateTime d1, d2;
      if (Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out n1) && Double.TryParse(filter, NumberStyles.Float, CultureInfo.InvariantCulture, out n2))
      {
        c = n1.CompareTo(n2);
      }
      else if (DateTime.TryParse(text, out d1) && DateTime.TryParse(filter, out d2))
      {
        c = d1.Date.CompareTo(d2.Date);
      }
      else
      {
        c = String.Compare(text, filter, StringComparison.CurrentCultureIgnoreCase);
      }
      if (compar == ">") {return c > 0;}
      if (compar == "<") {return c < 0;}
      if (compar == ">=") {return c >= 0;}
      if (compar == "<=") {return c <= 0;}
      return c == 0;
    }

    /// <summary>
    /// Dates become short date strings in the current culture. Lookup values are cut after the
    /// first ';#', so '12;#Sales' becomes 'Sales', and '1;#A;#2;#B' becomes 'A;#2;#B'.
    /// Convert.ToString turns null into an empty string, so missing fields act as blanks.
    /// </summary>
    private string ItemText(object value)
    {
      if (value is DateTime) {return ((DateTime)value).ToShortDateString();}
      string text = Convert.ToString(value, CultureInfo.InvariantCulture);
      if (text.Contains(";#")) {text = text.Substring(text.IndexOf(";#") + 2);}
      return text;
    }

    /// <summary>
    /// Text that does not parse gives 0. The Float style allows a decimal point and an exponent but
    /// no thousands separators, so '1234.5' reads as 1234.5 while '1,234.5' or '12,5' give 0.
    /// </summary>
    private double ItemNumber(object value)
    {
      double number;
      Double.TryParse(ItemText(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
      return number;
    }

    /// <summary>
    /// Output built up during OnPreRender and RenderContents: first an error or hint text, later
    /// the container div, the script and the footer. WriteOutput writes it at the very end.
    /// </summary>
    string lit = "";
    string lic = "";
    /// <summary>
    /// Trace list items, shown in a yellow debug box when tracing is on or when aetrace is below 2.
    /// </summary>
    string dmp = "";
    private string suppressLabels = "";
    private string cssStyle = "";
    private string subType = "";
    /// <summary>
    /// .NET format string used for annotation text unless the axis format is percent; N2 gives two
    /// decimals, so 3 becomes '3.00' in the current culture.
    /// </summary>
    private string labelFormat = "N2";
    /// <summary>
    /// Control arrays sized 20 and indexed by filter position, so more than 20 filter entries
    /// throw. An entry's slot stays null in the arrays that do not match its kind, and
    /// GetFilterValues uses that to tell the kinds apart.
    /// </summary>
    TextBox[] tbox = new TextBox[20];
    DropDownList[] combo = new DropDownList[20];
    ArrayList comboValues = new ArrayList();
    DateTimeControl[] dtc = new DateTimeControl[20];
    string[] dtcPreset = new string[20];
    private string searchFilter = "";
    /// <summary>
    /// Fifteen slots shared by all values from all filter providers, kept in step: column name and
    /// value at the same index.
    /// </summary>
    string[] filterConnectionValues = new string[15];
    string[] filterConnectionColumn = new string[15];
    private string header = "";
    private string customCaml = "";
    private string numberFormat = "N0";
    string percentFormat = "F0";
    private string https = "https";
    private string data = "";
    private string labels = "";
    private string chartTitle = "";

    /// <summary>
    /// Writes nothing when the part is disabled, and only the text in lic while lic is set and
    /// Licensed is not 4. When loading failed it writes only lit plus the trace box. Otherwise it
    /// renders the filter controls, builds either an HTML table or a Google Charts script into lit,
    /// adds the footer and the style block, and hands lit to WriteOutput.
    /// </summary>
    protected override void RenderContents(HtmlTextWriter writer)
    {
      if (isDisabled) {return;}

      if (trace) {dmp += "<li><b>Render</b>";}
      if ((lic != "") && (Licensed != 4))
      {
        writer.Write("<br>" + lic);
        return;
      }

      // Before this point lit is only set by OnPreRender or LoadData, to an error or a hint, so
      // any text in it replaces the chart.
      if (!string.IsNullOrEmpty(lit)) {ready = false;}
      if (!ready)
      {
        writer.Write(lit);
        if (trace)
        {
          writer.Write("<div style='margin-top:15px'><ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul></div>");
        }
        return;
      }

      string alignStyle = "";
      if (_CenterChart)
      {
          alignStyle = "width:100%;text-align:center";
      }

      int w = _ChartWidth;
      int h = _ChartHeight;

      // Tile mode takes w, h and height from the query. Values may carry decimals and are
      // truncated, and height wins over h when both are given.
      if (isTile)
      {
        if (HttpContext.Current.Request.QueryString["w"] != null)
        {
          w = (int)Single.Parse(HttpContext.Current.Request.QueryString["w"]);
        }
        if (HttpContext.Current.Request.QueryString["h"] != null)
        {
          h = (int)Single.Parse(HttpContext.Current.Request.QueryString["h"]);
        }
        if (HttpContext.Current.Request.QueryString["height"] != null)
        {
          h = (int)Single.Parse(HttpContext.Current.Request.QueryString["height"]);
        }
      }

      string widthStyle = "";
      if (isSPFx)
      {
        widthStyle = "width:100%;";
      }
      if (frameWidth > 0)
      {
        widthStyle = "width:" + frameWidth + "px;overflow-x:auto;overflow-y:hidden;";
      }

      double total = 0;

      // A color query value overrides the font colour. It is JavaScript-string encoded because it
      // ends up inside quoted option strings.
      string fontColor = _FontColor;
      if (HttpContext.Current.Request.QueryString["color"] != null)
      {
        fontColor = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["color"]);
      }

      if (HttpContext.Current.Request.QueryString["title"] != null)
      {
        chartTitle = HttpContext.Current.Request.QueryString["title"];
      }

      // The wrapper div is opened unless there is no data and the no-data text names a .gif, in
      // which case an image is shown instead. min-height reserves the chart height, e.g.
      // 'min-height:240px'.
      if (hasData || !noData.EndsWith(".gif"))
      {
        lit = "<div class=AECHcontainer style='min-height:" + h + "px;" + widthStyle + alignStyle + "'>" + lit;
      }

      if (!string.IsNullOrEmpty(header))
      {
        lit = header + lit;
      }

      // Filter controls render before the chart, so they appear above it; lit is written later by
      // WriteOutput.
      EnsureChildControls();
      RenderChildren(writer);

      // The no-data image is looked up in the layouts images folder by the file name given in the
      // nodata option.
      if (!hasData && noData.EndsWith(".gif"))
      {
        writer.Write("<img src='/_layouts/15/images/LorleTix/" + noData + "' border=0>");
      }
      else if (chartType == ChartTypes.Table)
      {
        // Header cells are the label column name and each data column name. Each row holds the
        // HTML-encoded group name and its values from GroupData, with cell classes AECHseries1,
        // AECHseries2 and so on, one per series.
        lit = lit + "<table cellpadding=5 class=AECHtable><tr><th class=AECHheader style='background:black;color:white'>" + labelField + "</th>";
        for (int i = 0; i < dataSeries.Length; i++)
        {
          lit = lit + "<th class=AECHheader style='background:black;color:white'>" + dataSeries[i] + "</th>";
        }
        lit = lit + "</tr>";

        for (int i = 0; i < GroupNames.Count; i++)
        {
          if (trace) {dmp += "<br>- GroupData=" + GroupNames[i] + "|" + GroupData[i];}
          string gdata = GroupData[i].ToString();
          string[] d = gdata.Split(',');
          lit = lit + "<tr class=AECHrow><td class=AECHgroup>" + HttpUtility.HtmlEncode(GroupNames[i].ToString()) + "</td>";
          for (int j = 0; j < d.Length; j++)
          {
            lit = lit + "<td align=right class=AECHseries" + (j + 1) + ">" + d[j] + "</td>";
          }
          lit += "</tr>";
        }
        lit += "</table>";
      }
      else
      {
        string []d = data.Split(',');
        string []l = labels.Split('|');

        string []extraValues = extras.Split('|');
        string []extra2Values = extra2.Split('|');

        string colorString = _ChartColor;
        if (isTile)
        {
          if (HttpContext.Current.Request.QueryString["colors"] != null)
          {
            colorString = HttpContext.Current.Request.QueryString["colors"];
          }
        }

        // cStrings and cTokens start as identical copies and are then split at each entry's first
        // '='. 'Open=red,blue' gives cTokens ['Open',''] and cStrings ['red','blue']. hasCTokens
        // turns on as soon as one entry has a token.
        string []cStrings = colorString.Split(',');
        string []cTokens = colorString.Split(',');
        bool hasCTokens = false;
        for (int i = 0; i < cStrings.Length; i++)
        {
          int iEq = cStrings[i].IndexOf("=");
          if (iEq > 0)
          {
            cTokens[i] = cStrings[i].Substring(0, iEq);
            cStrings[i] = cStrings[i].Substring(iEq + 1);
            hasCTokens = true;
          }
          else
          {
            cTokens[i] = "";
          }
        }

        string bgc = _BGColor;
        if (isSPFx)
        {
          if (HttpContext.Current.Request.QueryString["bgc"] != null)
          {
            bgc = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["bgc"]);
          }
        }
        int maxLabelLength = 1;
        // An empty background falls back to 'transparent', so the page background shows through.
        if (string.IsNullOrEmpty(bgc))
        {
          bgc = "transparent";
        }

        // A single series with a single value switches the loader to version 45 instead of
        // 'current' or the version option.
        if ((dataSeries.Length == 1) && (d.Length == 1))
        {
           chartVersion = "45";
        }

        if (trace) {dmp += "<li>SeriesData=" + data + "<li>SeriesLabels=" + labels + "<li>SeriesExtras=" + extras + "<li>SeriesExtras2=" + extra2;}

        // Below 2 the method stops after writing the trace box, so aetrace=1 shows only the debug
        // list. aetrace=0 stops the same way, with whatever dmp holds. Without an aetrace value
        // the default of 9999 skips this.
        if (aetrace < 2)
        {
          writer.Write("<div style='margin-top:15px'><ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>"+dmp+"</ul></div>");
          return;
        }

        // The script loads the Google Charts loader, requests the corechart package in the
        // language given by the locale option, and calls drawChart once loading is done. drawChart
        // looks up the target div by the wpInstance ID written at the end of this block.
        lit = lit + "<script type='text/javascript' src='"+https+"://www.gstatic.com/charts/loader.js'></script>\n";
        lit = lit + "<script type='text/javascript'>\n";
        lit = lit + "google.charts.load('" + chartVersion + "', {packages:['corechart'], language:'" + locale + "'});\n";
        lit = lit + "google.charts.setOnLoadCallback(drawChart);\n";
        lit = lit + "function drawChart() {\n";
        int noPointsSeries = -1;
        // Several data columns use arrayToDataTable with a header row: a 'Series' label column,
        // then for each series its alias and an annotation role column. Scatter and Bubble charts
        // get no annotation columns. When a highlight is set, a style role column follows the
        // first series. A '/nopoints' alias suffix is stripped, and the last series carrying it
        // gets pointSize 0 on line charts.
        if (dataSeries.Length > 1)
        {
          string seriesColumns = "";
          int k = 0;
          foreach (string sal in seriesAlias)
          {
            if (!string.IsNullOrEmpty(seriesColumns)) {seriesColumns += ",";}
            if (sal.EndsWith("/nopoints")) {noPointsSeries = k;}
            if ((chartType == ChartTypes.Scatter) || (chartType == ChartTypes.Bubble))
            {
              seriesColumns += "'" + sal.Replace(";#", ";").Replace("/nopoints", "") + "'";
            }
            else
            {
              seriesColumns += "'" + sal.Replace(";#", ";").Replace("/nopoints", "") + "',{role:'annotation'}";
            }
            if ((k == 0) && !string.IsNullOrEmpty(highlightValue))
            {
              seriesColumns += ",{role:'style'}";
            }
            k += 1;
          }
          if (chartType == ChartTypes.Scatter)
          {
            lit = lit + "  var data = google.visualization.arrayToDataTable([[" + seriesColumns + "],\n";
          }
          else
          {
            lit = lit + "  var data = google.visualization.arrayToDataTable([['Series'," + seriesColumns + "],\n";
          }
          try
          {
            if (chartType == ChartTypes.Scatter)
            {
              // The first series gives the x values and the second the y values, paired by
              // position. The header then holds only the aliases, and group labels are not used.
              string[] sc = data.Split('|');
              string[] x = sc[0].Split(',');
              string[] y = sc[1].Split(',');
              for (int i = 0; i < x.Length; i++)
              {
                lit = lit + "   [" + x[i] + "," + y[i] + "]";
                if (i == (x.Length - 1)) {lit += "\n";} else {lit += ",\n";}
              }
            }
            else if ((groupBy == 0) || (groupBy == 3))
            {
              string[] serData = data.Split('|');
              // Rows are written out series by series for at most nine series (lh plus l0 to l7);
              // more produces a message instead of a chart.
              if (serData.Length > 9)
              {
                lit = "Currently only up to 9 data series are supported!";
                WriteOutput(writer);
                return;
              }

              string[] lh = serData[0].Split(',');
              string[] l0 = serData[1].Split(',');
              string[] l1 = null;
              string[] l2 = null;
              string[] l3 = null;
              string[] l4 = null;
              string[] l5 = null;
              string[] l6 = null;
              string[] l7 = null;
              if (serData.Length > 2) {l1 = serData[2].Split(',');}
              if (serData.Length > 3) {l2 = serData[3].Split(',');}
              if (serData.Length > 4) {l3 = serData[4].Split(',');}
              if (serData.Length > 5) {l4 = serData[5].Split(',');}
              if (serData.Length > 6) {l5 = serData[6].Split(',');}
              if (serData.Length > 7) {l6 = serData[7].Split(',');}
              if (serData.Length > 8) {l7 = serData[8].Split(',');}

              // For charts other than Bubble, each value is followed by its annotation cell: the
              // value text when annotate is on, '' for a zero, otherwise null. With suppresszeroes
              // a '0' becomes null, so no point or bar is drawn. Two series with label 'A', values
              // 3 and 0 and annotate on give ['A',3,'3',0,''].
              for (int i = 0; i < l.Length; i++)
              {
                string sz = lh[i];
                if (suppressZeroes && (sz == "0")) {sz = "null";}
                lit = lit + "   ['" + HttpUtility.JavaScriptStringEncode(l[i]) + "'," + sz + ",";
                if (chartType != AEChart.ChartTypes.Bubble)
                {
                  if (annotate && (sz == "0"))
                  {
                    lit += "'',";
                  }
                  else if (annotate)
                  {
                    lit = lit + "'" + lh[i] + "',";
                  }
                  else
                  {
                    lit += "null,";
                  }
                }
                if (!string.IsNullOrEmpty(highlightValue) && !string.IsNullOrEmpty(extras))
                {
                  if (extraValues[i] == highlightValue)
                  {
                    lit = lit + "'" + highlightColor + "',";
                  }
                  else if (!string.IsNullOrEmpty(extra2) && extra2Values[i] == highlightValue)
                  {
                    lit = lit + "'" + highlightColor + "',";
                  }
                  else
                  {
                    lit += "'',";
                  }
                }
                sz = l0[i];
                if (suppressZeroes && (sz == "0")) {sz = "null";}
                lit += sz;
                if (chartType != AEChart.ChartTypes.Bubble)
                {
                  lit += ",";
                  if (annotate && (sz == "0"))
                    {lit += "''";}
                  else if (annotate)
                    {lit = lit + "'" + l0[i] + "'";}
                  else
                    {lit += "null";}
                }

                if (serData.Length > 2)
                {
                  sz = l1[i];
                  if (suppressZeroes && (sz == "0")) {sz = "null";}
                  lit = lit + "," + sz;
                  if (chartType != AEChart.ChartTypes.Bubble)
                  {
                    lit += ",";
                    if (annotate && (sz == "0"))
                      {lit += "''";}
                    else if (annotate)
                      {lit = lit + "'" + l1[i] + "'";}
                    else
                      {lit += "null";}
                  }
                }

                if (serData.Length > 3)
                {
                  sz = l2[i];
                  if (suppressZeroes && (sz == "0")) {sz = "null";}
                  lit = lit + "," + sz;
                  if (chartType != AEChart.ChartTypes.Bubble)
                  {
                    lit += ",";
                    if (annotate && (sz == "0"))
                      {lit += "''";}
                    else if (annotate)
                      {lit = lit + "'" + l2[i] + "'";}
                    else
                      {lit += "null";}
                  }
                }

                if (serData.Length > 4)
                {
                  sz = l3[i];
                  if (suppressZeroes && (sz == "0")) {sz = "null";}
                  lit = lit + "," + sz;
                  if (chartType != AEChart.ChartTypes.Bubble)
                  {
                    lit += ",";
                    if (annotate && (sz == "0"))
                      {lit += "''";}
                    else if (annotate)
                      {lit = lit + "'" + l3[i] + "'";}
                    else
                      {lit += "null";}
                  }
                }

                if (serData.Length > 5)
                {
                  sz = l4[i];
                  if (suppressZeroes && (sz == "0")) {sz = "null";}
                  lit = lit + "," + sz;
                  if (chartType != AEChart.ChartTypes.Bubble)
                  {
                    lit += ",";
                    if (annotate && (sz == "0"))
                      {lit += "''";}
                    else if (annotate)
                      {lit = lit + "'" + l4[i] + "'";}
                    else
                      {lit += "null";}
                  }
                }

                if (serData.Length > 6)
                {
                  sz = l5[i];
                  if (suppressZeroes && (sz == "0")) {sz = "null";}
                  lit = lit + "," + sz;
                  if (chartType != AEChart.ChartTypes.Bubble)
                  {
                    lit += ",";
                    if (annotate && (sz == "0"))
                      {lit += "''";}
                    else if (annotate)
                      {lit = lit + "'" + l5[i] + "'";}
                    else
                      {lit += "null";}
                  }
                }

                if (serData.Length > 7)
                {
                  sz = l6[i];
                  if (suppressZeroes && (sz == "0")) {sz = "null";}
                  lit = lit + "," + sz;
                  if (chartType != AEChart.ChartTypes.Bubble)
                  {
                    lit += ",";
                    if (annotate && (sz == "0"))
                      {lit += "''";}
                    else if (annotate)
                      {lit = lit + "'" + l6[i] + "'";}
                    else
                      {lit += "null";}
                  }
                }

                if (serData.Length > 8)
                {
                  sz = l7[i];
                  if (suppressZeroes && (sz == "0")) {sz = "null";}
                  lit = lit + "," + sz;
                  if (chartType != AEChart.ChartTypes.Bubble)
                  {
                    lit += ",";
                    if (annotate && (sz == "0"))
                      {lit += "''";}
                    else if (annotate)
                      {lit = lit + "'" + l7[i] + "'";}
                    else
                      {lit += "null";}
                  }
                }

                lit += "],\n";
              }
            }
            else
            {
              // GroupSum path: one row per group from GroupData, each value followed by an
              // annotation string or null. With grouppercent the first value is replaced by its
              // share of the first two and the second is set to 0; 3 and 1 give 0.75 and 0. That
              // needs at least two series, otherwise the index error lands in the catch below.
              for (int i = 0; i < GroupNames.Count; i++)
              {
                if (trace) {dmp += "<br>GroupData[" + i + "]=" + GroupData[i];}
                string gdata = GroupData[i].ToString();
                string[] d0 = gdata.Split(',');
                lit = lit + "   ['" + HttpUtility.JavaScriptStringEncode(GroupNames[i].ToString()) + "',";
                for (int j = 0; j < d0.Length; j++)
                {
                  if (j > 0) {lit += ",";}
                  if (groupPercent)
                  {
                    if (j == 0)
                    {
                      double u1 = Double.Parse(d0[0], CultureInfo.InvariantCulture);
                      double u2 = Double.Parse(d0[1], CultureInfo.InvariantCulture);
                      double u = u1 / (u1 + u2);
                      dmp += "<br>GP=" + u;
                      d0[0] = u.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (j == 1)
                    {
                      d0[1] = "0";
                    }
                  }

                  // Annotation text for zero is empty. With a percent axis the value is shown as a
                  // one-decimal percentage in the current culture, otherwise it is shown with
                  // labelFormat.
                  if (annotate)
                  {
                    string dv = d0[j];
                    float ftx = Single.Parse(dv, CultureInfo.InvariantCulture);
                    if (dv == "0")
                    {
                      dv = "";
                    }
                    else if (axisFormat == "percent")
                    {
                      dv = string.Format("{0:P1}", ftx);
                    }
                    else
                    {
                      dv = string.Format("{0:" + labelFormat + "}", ftx);
                    }
                    lit = lit + d0[j] + ",'" + dv + "'";
                  }
                  else
                  {
                    lit = lit + d0[j] + ",";
                    lit = lit + "null";
                  }
                }
                lit += "],\n";
              }
            }
          }
          catch (Exception e)
          {
            writer.Write("Multiple Series Chart Error:" + e.Message);
            if (trace) {dmp += "<li>" + e.StackTrace;}
            if (trace)
            {
              writer.Write("<div style='margin-top:15px'><ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul></div>");
            }
            return;
          }
          lit += "  ]);\n";
        }
        else
        {
          // A single data column uses an explicit DataTable: a label column (numeric when
          // trendline is on) and a value column titled by the tipvalue option. An annotation
          // column follows when annotate is on. Sparklines then add a tooltip column, while bar
          // charts and token colours add a style column.
          lit = lit + "  var data = new google.visualization.DataTable();\n";
          if (trendline)
          {
            lit = lit + "  data.addColumn('number', 'Label');\n";
          }
          else
          {
            lit = lit + "  data.addColumn('string', 'Label');\n";
          }
          lit = lit + "  data.addColumn('number', '" + tipValue + "');\n";
          if (annotate)
          {
            lit = lit + "  data.addColumn({type:'string', role:'annotation'});\n";
          }
          if (chartType == ChartTypes.Sparkline)
          {
            lit = lit + "  data.addColumn({type:'string', role:'tooltip'});\n";
          }
          else if ((chartType == ChartTypes.VerticalBar) || (chartType == ChartTypes.HorizontalBar) || hasCTokens)
          {
            lit = lit + "  data.addColumn({label: 'Style', type: 'string', role: 'style'});\n";
          }

          // Value column 1 holds the number. With annotate on, column 2 holds the formatted
          // annotation and the style moves to column 3; otherwise the style is written to column
          // 2.
          lit = lit + "  data.addRows(" + d.Length + ");\n";
          for (int i = 0; i <= (d.Length - 1); i++)
          {
            try
            {
              // This tracks the longest value text, not the longest label; '1234.56' gives 7. It
              // later sizes the left chart margin and the extra width.
              if (d[i].Length > maxLabelLength) {maxLabelLength = d[i].Length;}
              // This replacement is applied to every label before it is written, both here and in
              // the pie colour map below.
              l[i] = l[i].Replace("Waiting on someone else", "On Hold");

              // Single.Parse reads the value with float precision for the {total} footer sum; the
              // chart itself gets the original text d[i].
              double dbl = Single.Parse(d[i], CultureInfo.InvariantCulture);
              if (trace) {dmp += "<br>val=" + dbl;}
              total = total + dbl;

              if (trendline)
              {
                lit = lit + "  data.setValue(" + i + ", 0, " + l[i] + ");\n";
              }
              else
              {
                lit = lit + "  data.setValue(" + i + ", 0, '" + HttpUtility.JavaScriptStringEncode(l[i].Replace("'", "%27")) + "');\n";
              }

              // Sparkline values are shifted down by mini divided by the smoothing value. Values
              // 10, 12 and 15 with smoothing 1 become 0, 2 and 5, and with smoothing 2 become 5, 7
              // and 10. The tooltip keeps 'label: original value'.
              if (chartType == ChartTypes.Sparkline)
              {
                dbl = dbl - (mini / smoothFactor);
                string sdbl = String.Format(CultureInfo.InvariantCulture, "{0:F2}", dbl);
                lit = lit + "  data.setValue(" + i + ", 1, " + sdbl + ");\n";
                lit = lit + "  data.setValue(" + i + ", 2, '" + HttpUtility.JavaScriptStringEncode(l[i]) + ": " + d[i] + "');\n";
              }
              else
              {
                lit = lit + "  data.setValue(" + i + ", 1, " + d[i] + ");\n";
              }

              if (annotate)
              {
                string dv = d[i];
                float ftx = Single.Parse(dv, CultureInfo.InvariantCulture);
                if (axisFormat == "percent")
                {
                  dv = string.Format("{0:P1}", ftx);
                }
                else
                {
                  dv = string.Format("{0:" + labelFormat + "}", ftx);
                }
                lit = lit + "  data.setValue(" + i + ", 2, '" + dv + "');\n";
              }

              // Row colour: the colour at the row's position in the list is the starting value,
              // then the first token that starts the label overrides it. With no tokens, a
              // highlight value equal to the label uses highlightColor. With annotate on, only the
              // positional colour is written.
              if ((chartType == ChartTypes.VerticalBar) || (chartType == ChartTypes.HorizontalBar) || hasCTokens)
              {
                string bcol = "";
                if (i < cStrings.Length)
                {
                  bcol = cStrings[i];
                }
                if (annotate)
                {
                  lit = lit + "  data.setValue(" + i + ", 3, '" + bcol + "');\n";
                }
                else
                {
                  if (hasCTokens)
                  {
                    for (int ct = 0; ct < cTokens.Length; ct++)
                    {
                      if (l[i].StartsWith(cTokens[ct]))
                      {
                        bcol = cStrings[ct];
                        break;
                      }
                    }
                  }
                  else if (!string.IsNullOrEmpty(highlightValue))
                  {
                    if (!string.IsNullOrEmpty(extras))
                    {
                      if (extraValues[i] == highlightValue) {bcol = highlightColor;}
                      if (!string.IsNullOrEmpty(extra2) && (extra2Values[i] == highlightValue)) {bcol = highlightColor;}
                    }
                    else if (l[i] == highlightValue)
                    {
                      bcol = highlightColor;
                    }
                  }
                  lit = lit + "  data.setValue(" + i + ", 2, '" + bcol + "');\n";
                }
              }
            }
            catch (Exception e)
            {
              // A bad value adds an error note to the output and the loop moves on, so one
              // unparsable value does not stop the chart script.
              lit = lit + "<br>Data Error: " + e.Message;
              if (trace) {dmp += "<li>" + i + ":" + e.Message + ":" + e.StackTrace;}
            }
          }

          // 'desc' sorts rows by value in descending order in the browser; any other non-empty
          // value sorts ascending.
          if (!string.IsNullOrEmpty(sort))
          {
            if (sort == "desc")
            {
              lit = lit + "  data.sort({column:1, desc:true});\n";
            }
            else
            {
              lit = lit + "  data.sort({column:1});\n";
            }
          }

          if (trace) {dmp += "<li>ValueChars=" + maxLabelLength;}
        }

        // Pie charts colour slices through a slices array instead of per-row styles. The script
        // maps each label that has a matching token to its colour and looks up every row's label
        // at draw time; labels without a token get no colour entry.
        if (hasCTokens)
        {
          if ((chartType == ChartTypes.Pie) || (chartType == ChartTypes.Donut) || (chartType == ChartTypes.Pie3D))
          {
            lit += "var colors = {";
            for (int i = 0; i <= (d.Length - 1); i++)
            {
              for (int ct = 0; ct < cTokens.Length; ct++)
              {
                if (l[i].StartsWith(cTokens[ct]))
                {
                  if (i > 0) {lit += ",";}
                  lit = lit + "  '" + HttpUtility.JavaScriptStringEncode(l[i].Replace("'", "%27")) + "':'" + cStrings[ct] + "'";
                  break;
                }
              }
            }
            lit += "};\n";
            lit += "var slices = [];\n";
            lit += "for (var i = 0; i < data.getNumberOfRows(); i++) {\n";
            lit += "  slices.push({";
            lit += "    color: colors[data.getValue(i, 0)]";
            lit += "  });\n";
            lit += "}\n";
          }
        }

        // areaSpec collects chartArea settings. It gets 'top:25' when there is no title and no
        // chartheight option. When no vertical axis label is set, it gets a left margin sized from
        // value length: values up to 7 characters give left:62, or left:92 for currency. An axis
        // label of 'none' gives left:0. Height and width from the options are added last. A
        // chartarea option replaces all of this, and sparklines force a tight area.
        string areaSpec = "";
        lit = lit + "  var options = {\n";
        if (!string.IsNullOrEmpty(chartTitle))
        {
          lit = lit + "     title: '" + HttpUtility.JavaScriptStringEncode(chartTitle) + "',\n";
        }
        lit = lit + "     fontName: '" + fontName + "',\n";
        lit = lit + "     fontSize: " + fontSize + ",\n";
        if (!string.IsNullOrEmpty(chartTitle))
        {
          // Sparklines use a 13-point title unless a titlefontsize option was given.
          if ((chartType == ChartTypes.Sparkline) && !customTitleFontSize)
          {
            titleFontSize = "13";
          }
          lit = lit + "     titleTextStyle: {color:'" + fontColor + "',fontName:'Segoe UI Light',fontSize:" + titleFontSize + ",bold:false,italic:false},\n";
        }
        else if (string.IsNullOrEmpty(chartAreaHeight))
        {
          areaSpec = "top:25";
        }
        string vAx = _VAxisLabel;
        // Unlike most query overrides, verticalaxis applies outside tile mode too, and it is
        // encoded because it lands inside a quoted string.
        if (HttpContext.Current.Request.QueryString["verticalaxis"] != null)
        {
          vAx = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["verticalaxis"]);
        }
        if (chartType == ChartTypes.Sparkline)
        {
          vAx = "none";
        }
        if (string.IsNullOrEmpty(vAx))
        {
          if (!string.IsNullOrEmpty(areaSpec)) {areaSpec += ",";}
          if (dataColumnIsCurrency) {maxLabelLength += 5;}
          areaSpec = areaSpec + "left:" + (maxLabelLength * 6 + 20);
        }
        else if (vAx == "none")
        {
          if (!string.IsNullOrEmpty(areaSpec)) {areaSpec += ",";}
          areaSpec += "left:0";
        }

        if (!string.IsNullOrEmpty(chartAreaHeight))
        {
          if (!string.IsNullOrEmpty(areaSpec)) {areaSpec += ",";}
          areaSpec = areaSpec + "height:" + chartAreaHeight;
        }
        if (!string.IsNullOrEmpty(chartAreaWidth))
        {
          if (!string.IsNullOrEmpty(areaSpec)) {areaSpec += ",";}
          areaSpec = areaSpec + "width:" + chartAreaWidth;
        }

        if (chartType == ChartTypes.Sparkline)
        {
          int tr = 5;
          if (!string.IsNullOrEmpty(chartTitle))
          {
            tr = 25;
          }
          chartArea = "left:5,top:" + tr + ",right:5,bottom:5";
          chartLegend = LegendPositions.none;
        }

        if (!string.IsNullOrEmpty(chartArea))
        {
          areaSpec = chartArea;
        }

        if (!string.IsNullOrEmpty(areaSpec))
        {
          lit = lit + "     chartArea: {" + areaSpec + "},\n";
        }

        // The colors array is written from cStrings, so token prefixes never reach the chart
        // library.
        if (!string.IsNullOrEmpty(colorString))
        {
          lit += "     colors:[";
          for (int i = 0; i <= (cStrings.Length - 1); i++)
          {
            if (i > 0) {lit += ",";}
            lit = lit + "'" + cStrings[i] + "'";
          }
          lit += "],\n";
          if (hasCTokens)
          {
            if ((chartType == ChartTypes.Pie) || (chartType == ChartTypes.Donut) || (chartType == ChartTypes.Pie3D))
            {
              lit += "     slices:slices,\n";
            }
          }
        }


        if (chartType == ChartTypes.Pie3D)
        {
          lit += "     is3D: true,\n";
        }
        else if (chartType == ChartTypes.Donut)
        {
          lit = lit + "     pieHole: " + pieHole + ",\n";
        }
        else if ((chartType == ChartTypes.Line) && (pointSize != "0"))
        {
          lit = lit + "     pointSize: " + pointSize + ",\n";
        }
        else if ((chartType == ChartTypes.VerticalStackedBar) || (chartType == ChartTypes.HorizontalStackedBar))
        {
          lit += "     isStacked: true,\n";
        }
        lit = lit + "     backgroundColor: '" + bgc + "',\n";
        // tooltips=0 turns hover tooltips off; they are on by default.
        if (!tooltips) {lit += "     tooltip: {trigger: 'none'},\n";}
        string alwaysOutside = "true";
        if (annotateInside) {alwaysOutside = "false";}
        if (annotate) {lit = lit + "     annotations: {alwaysOutside:"+alwaysOutside+", textStyle: {color:'#000000'}},\n";}
        string chartLegendpos = chartLegend.ToString().Replace("inside", "in");
        if (chartLegend == LegendPositions.none)
        {
          lit += "     legend: {position:'none'},\n";
        }
        else
        {
          lit = lit + "     legend: {position:'" + chartLegendpos + "', maxLines:3, textStyle:{color:'" + fontColor + "', fontSize:" + legendFontSize + "}},\n";
          if (chartLegendpos == "labeled")
          {
            lit += "     pieSliceText: 'none',\n";
          }
        }

        // The axisformat option wins; otherwise currency columns get format 'currency'. The
        // axisextra text is appended raw inside the axis objects, so it must be valid
        // object-literal text.
        string axisOptions = "";
        if (!string.IsNullOrEmpty(axisFormat))
        {
          axisOptions = ", format:'" + axisFormat + "'";
        }
        else if (dataColumnIsCurrency)
        {
          axisOptions = ", format:'currency'";
        }

        if (!string.IsNullOrEmpty(axisExtra))
        {
          axisOptions = axisOptions + ", " + axisExtra;
        }

        // italic and bold default to true and add nothing; setting either option to anything but
        // '1' forces it off in the axis title styles.
        string italicStyle = "";
        if (!italic)
        {
          italicStyle = ", italic:false";
        }
        string boldStyle = "";
        if (!bold)
        {
          boldStyle = ", bold:false";
        }
        string hAx = _HAxisLabel;
        if (chartType == ChartTypes.Sparkline)
        {
          hAx = "none";
          gridColor = "transparent";
        }

        if (!string.IsNullOrEmpty(hAx))
        {
          if (hAx == "none")
          {
            lit = lit + "     hAxis: {textPosition:'none', gridlines:{color:'" + gridColor + "'}},\n";
          }
          else
          {
            lit = lit + "     hAxis: {title:'" + hAx + "', titleTextStyle:{color:'"+fontColor+"', fontSize:" + axisLabelFontSize + italicStyle +boldStyle+"}, textStyle:{color:'"+fontColor+"', fontSize:" + labelFontSize + "}, gridlines:{color:'" + gridColor + "'}"+axisOptions+"},\n";
          }
        }

        // A vertical axis object is written when there is a label or any axis option; with an
        // empty label the title is ''. The ymax option pins the axis range from 0 to that value.
        if (!string.IsNullOrEmpty(vAx) || !string.IsNullOrEmpty(axisOptions))
        {
          if (vAx == "none")
          {
            if (hAx == "none")
            {
              lit = lit + "     vAxis: {textPosition:'none', gridlines:{color:'" + gridColor + "'},baselineColor:'none'},\n";
            }
            else
            {
                lit = lit + "     vAxis: {textPosition:'none', gridlines:{color:'" + gridColor + "'}},\n";
            }
          }
          else
          {
            string viewWindow = "";
            if (!string.IsNullOrEmpty(viewWindowMax))
            {
              viewWindow = ", viewWindow:{min:0,max:" + viewWindowMax + "}";
            }
            lit = lit + "     vAxis: {title:'" + vAx + "'" + viewWindow + ", titleTextStyle:{color:'"+fontColor+"', fontSize:" + axisLabelFontSize + italicStyle +boldStyle+"}, textStyle:{color:'"+fontColor+"', fontSize:" + labelFontSize + "}, gridlines:{color:'" + gridColor + "'}"+axisOptions+"},\n";
          }
        }
        // combinedbars=N with N above 1 draws bars and turns the series at index N into a line, so
        // 2 makes the third series a line. Otherwise the first series is drawn as bars and the
        // rest as lines.
        if (chartType == ChartTypes.CombinedBarLine)
        {
          if (combiBars > 1)
          {
            lit += "     seriesType: 'bars',\n";
            lit = lit + "     series: {" + combiBars + ": {type: 'line'}},\n";
          }
          else
          {
            lit += "     seriesType: 'line',\n";
            lit += "     series: {0: {type: 'bars'}},\n";
          }
        }
        else if ((chartType == ChartTypes.Line) && (noPointsSeries >= 0))
        {
          lit = lit + "     series: {" + noPointsSeries + ": {pointSize: 0}},\n";
        }

        // Width grows by 100 minus six pixels per value character unless the legend is on the side
        // or hidden. Width 320 with 7-character values gives 320 + 58 = 378. A gap query value
        // sets the gap directly, and long values can make it negative.
        int gap = 0;
        if ((chartLegendpos != "left") && (chartLegendpos != "right") && (chartLegendpos != "none"))
        {
          gap = 100 - maxLabelLength * 6;
        }
        if (HttpContext.Current.Request.QueryString["gap"] != null)
        {
          gap = Int32.Parse(HttpContext.Current.Request.QueryString["gap"]);
        }

        if (w > 0) {lit = lit + "     width: " + (w + gap) + ",\n";}
        if (h > 0) {lit = lit + "     height:" + h;}

        // chartOptions is appended verbatim as the last options entry, so it must be valid
        // object-literal text such as 'vAxis:{minValue:0}'.
        if (!string.IsNullOrEmpty(chartOptions))
        {
          lit = lit + ",\n     " + chartOptions + "\n";
        }
        else
        {
          lit += "\n";
        }
        lit = lit + "  };\n";

        if ((chartType == ChartTypes.VerticalBar) || (chartType == ChartTypes.VerticalStackedBar))
        {
          lit = lit + "  var chart = new google.visualization.ColumnChart(document.getElementById('" + wpInstance + "'));\n";
        }
        else if ((chartType == ChartTypes.HorizontalBar) || (chartType == ChartTypes.HorizontalStackedBar))
        {
          lit = lit + "  var chart = new google.visualization.BarChart(document.getElementById('" + wpInstance + "'));\n";
        }
        else if ((chartType == ChartTypes.Line) || (chartType == ChartTypes.Sparkline))
        {
          lit = lit + "  var chart = new google.visualization.LineChart(document.getElementById('" + wpInstance + "'));\n";
        }
        else if (chartType == ChartTypes.Area)
        {
          lit = lit + "  var chart = new google.visualization.AreaChart(document.getElementById('" + wpInstance + "'));\n";
        }
        else if (chartType == ChartTypes.CombinedBarLine)
        {
          lit = lit + "  var chart = new google.visualization.ComboChart(document.getElementById('" + wpInstance + "'));\n";
        }
        else if (chartType == ChartTypes.Scatter)
        {
          lit = lit + "  var chart = new google.visualization.ScatterChart(document.getElementById('" + wpInstance + "'));\n";
        }
        else if (chartType == ChartTypes.Bubble)
        {
          lit = lit + "  var chart = new google.visualization.BubbleChart(document.getElementById('" + wpInstance + "'));\n";
        }
        else
        {
          lit = lit + "  var chart = new google.visualization.PieChart(document.getElementById('" + wpInstance + "'));\n";
        }

        // With a percent axis, value columns are formatted with annotationFormat: column 1, then
        // 3, 5 and so on for further series, matching the value and annotation column pairs.
        if (axisFormat == "percent")
        {
          lit = lit + "  var formatter = new google.visualization.NumberFormat({fractionDigits: 2, pattern: '" + annotationFormat + "'});\n";
          lit += "  formatter.format(data, 1);\n";
          if (dataSeries.Length > 1)
          {
            for (int s = 1; s < dataSeries.Length; s++)
            {
              lit = lit + "  formatter.format(data, " + ((2 * s) + 1) + ");\n";
            }
          }
        }

        lit += "  chart.draw(data, options);\n";
        lit += "}\n";


        lit += "</script>\n";
        // The target div carries the wpInstance ID that the script looks up. In tile mode it gets
        // a fixed size such as 'width:320px;height:240px', or 100% width inside an iframe.
        string center = "";
        if (_CenterChart)
        {
          center = "style='display:table;margin:0 auto'";
        }

        string containerWidth = w + "px";
        if (isSPFx) {containerWidth = "100%";}
        if (isTile)
        {
          center = "style='width:" + containerWidth + ";height:" + h + "px'";
        }
        lit = lit + "<div class=AEChart id='" + wpInstance + "'" + center + "></div>";
      }

      // With no data and a no-data value that is text, that text replaces the footer and is
      // centred. Placeholders: {count} gives the charted items (only when groups exist), {date}
      // and {time} the current date and time, and {total} the sum of single-series values.
      // {date:fmt} applies a custom format, so '{date:yyyy}' gives the current year; only the
      // first custom format found is processed.
      string footer = _Footer;
      
      if (!hasData && !noData.EndsWith(".gif"))
      {
        footer = noData;
        cssStyle += " .AECHfooter {text-align:center}";
      }

      if (!string.IsNullOrEmpty(footer))
      {
        if (GroupNames.Count > 0)
        {
          footer = footer.Replace("{count}", totalCount.ToString());
        }
        footer = footer.Replace("{date}", String.Format("{0:d}", DateTime.Today));
        footer = footer.Replace("{time}", String.Format("{0:t}", DateTime.Now));
        footer = footer.Replace("{total}", String.Format("{0:N2}", total));
        int iD = footer.IndexOf("{date:");
        if (iD >= 0)
        {
          int iB = footer.IndexOf("}", iD + 1);
          string fmt = footer.Substring(iD + 6, iB - iD - 6);
          footer = footer.Replace("{date:" + fmt + "}", String.Format("{0:" + fmt + "}", DateTime.Now));
        }
        lit = lit + "<p class=AECHfooter>" + footer + "</p>";
      }
      lit += "</div>";

      // Without any text box, dropdown or date picker the filter bar is hidden by CSS, which also
      // covers bars holding only $ entries.
      if (!hasInteractiveFilters)
      {
        cssStyle = cssStyle + " #" + filterID + " {display: none}";
      }

      writer.Write("<style>.AECHdatebox {width:80px} " + cssStyle + "</style>");
      WriteOutput(writer);
    }

    /// <summary>
    /// Writes lit first. For iframe rendering it then adds a script that, on load, sets the height
    /// of the parent iframe 'AEIF_' plus the ifr value to this control's scroll height. In tile
    /// mode while Licensed is 0 an evaluation notice follows, and the trace box comes last.
    /// </summary>
    private void WriteOutput(HtmlTextWriter writer)
    {
      writer.Write(lit);
      if (isSPFx)
      {
        string ifrn = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["ifr"]);
        string resize = "<script type=\"text/javascript\">\n";
        resize += "window.onload=function() {window.parent.document.getElementById('AEIF_" + ifrn + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
        resize += "</script>\n";
        writer.Write(resize);
      }
      if (trace) {dmp += "<li>License=" + Licensed;}
      if (isTile && (Licensed == 0))
      {
        writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.torvatec.example/apps/page.asp?Q=5910' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2024 <a href='http://www.torvatec.example' target=_blank>TORVATEC ENGINEERING AG</a></div>");
      }
      if (trace)
      {
        writer.Write("<div style='margin-top:15px'><ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul></div>");
      }
    }
    /// <summary>
    /// Stays true unless RenderContents finds text in lit before building the chart.
    /// </summary>
    bool ready = true;
    /// <summary>
    /// Filled by LoadData in step: GroupNames[i] is a group label and GroupData[i] its values
    /// across series as one comma list.
    /// </summary>
    ArrayList GroupNames = new ArrayList();
    ArrayList GroupData = new ArrayList();
    private string refreshButton = "";
    private string filterID = "";
    private string wpInstance = "";
    private string labelField = "";
    private static int AEChartInstanceCounter = 0;
    string gridColor = "#ccc";

    /// <summary>
    /// The default of 9999 sits above the cutoff of 2 checked in RenderContents, so rendering
    /// continues unless an aetrace query value lowers it.
    /// </summary>
    int aetrace = 9999;
    string labelFontSize = "11";
    string axisLabelFontSize = "12";
    string legendFontSize = "11";
    string chartOptions = "";
    string axisFormat = "";
    string axisExtra = "";
    string tipValue = "Value";
    string locale = "en";
    string chartAreaHeight = "";
    string chartAreaWidth = "";
    string pointSize = "6";
    string viewWindowMax = "";
    bool tooltips = true;
    string fontName = "Arial";
    string fontSize = "12";
    bool italic = true;
    bool bold = true;
    string chartArea = "";
    string pieHole = "0.4";
    string sort = "";
    string noData = "Currently no data";
    bool customTitleFontSize;
    string titleFontSize = "20";
    /// <summary>
    /// Starts at float.MaxValue so the first value computed in LoadData replaces it.
    /// </summary>
    double mini = float.MaxValue;
    /// <summary>
    /// Divisor for the sparkline offset; larger values shift the line down less.
    /// </summary>
    int smoothFactor = 1;
    int combiBars = 1;
    string highlightValue = "";
    string highlightColor = "red";
    string extras = "";
    string extra2 = "";
    private int frameWidth = 0;
    private bool groupPercent = false;
    /// <summary>
    /// -1 means no rounding; 0 or more rounds every group value to that many decimals in LoadData.
    /// </summary>
    private int decimalPlaces = -1;
    /// <summary>
    /// Loader version passed to google.charts.load, settable with the version option and set to 45
    /// for single-value charts.
    /// </summary>
    private string chartVersion = "current";
    /// <summary>
    /// Number pattern for the percent-axis formatter; '#%' shows 0.75 as 75%.
    /// </summary>
    private string annotationFormat = "#%";
  }
}
