// Stand-in for SharePoint Server's Query String (URL) Filter web part: it hands the value(s) of one query string
// parameter to the web parts connected to it, as filter values under its FilterName and as a field value.
// Without that parameter its values are null, and it filters nothing.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.Portal.WebControls
{
  public class QueryStringFilterWebPart : WebPart, IFilterValues, IWebPartField
  {
    public string FilterName { get; set; }
    public string QueryStringParameterName { get; set; }

    public string ParameterName
    {
      get { return FilterName; }
    }

    public ReadOnlyCollection<string> ParameterValues
    {
      get
      {
        string[] values = HttpContext.Current.Request.QueryString.GetValues(QueryStringParameterName);
        return (values == null) ? null : new ReadOnlyCollection<string>(values);
      }
    }

    // The consumer's parameters are offered here; FilterName names the one this part fills.
    public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
    {
    }

    public void GetFieldValue(FieldCallback callback)
    {
      callback(HttpContext.Current.Request.QueryString[QueryStringParameterName]);
    }

    // No schema is offered: the value is a plain string.
    public PropertyDescriptor Schema
    {
      get { return null; }
    }
  }
}
