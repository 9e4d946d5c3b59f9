// Stand-in for SharePoint Server's web controls (Microsoft.SharePoint.dll): the form mode, and the date box
// as a plain text box in the control's locale, without SharePoint's date picker frame.
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
  public enum SPControlMode
  {
    Invalid,
    Display,
    Edit,
    New
  }

  public class DateTimeControl : Control, INamingContainer
  {
    private TextBox box = new TextBox();

    public DateTimeControl()
    {
      box.ID = "Date";
      LocaleId = CultureInfo.CurrentCulture.LCID;
      Controls.Add(box);
    }

    public int LocaleId { get; set; }
    public bool DateOnly { get; set; }
    public string DatePickerFrameUrl { get; set; }
    public string CssClassTextBox { get { return box.CssClass; } set { box.CssClass = value; } }

    public bool IsDateEmpty
    {
      get
      {
        DateTime date;
        return !DateTime.TryParse(box.Text, new CultureInfo(LocaleId), DateTimeStyles.None, out date);
      }
    }

    public DateTime SelectedDate
    {
      get { return IsDateEmpty ? DateTime.Now : DateTime.Parse(box.Text, new CultureInfo(LocaleId)); }
      set { box.Text = value.ToString(DateOnly ? "d" : "g", new CultureInfo(LocaleId)); }
    }
  }
}
