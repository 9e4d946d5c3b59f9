// Stand-in for SharePoint Server's web part pages (Microsoft.SharePoint.dll): the filter values connection
// interface, and the web part zone that hosts the parts. Mono's System.Web has no zone and its
// WebPart.RenderControl throws, so the zone renders each part's contents itself, in a div with the part's
// ClientID, and in edit mode (?ToolPaneView=2) the part's editor parts after it, as SharePoint's tool pane.
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
  [Flags]
  public enum ConsumerParameterCapabilities
  {
    None = 0,
    SupportsSingleValue = 1,
    SupportsMultipleValues = 2,
    SupportsAllValue = 4,
    SupportsEmptyValue = 8
  }

  public sealed class ConsumerParameter
  {
    public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities)
    {
      Name = name;
      Capabilities = capabilities;
    }

    public string Name { get; private set; }
    public ConsumerParameterCapabilities Capabilities { get; private set; }
  }

  public interface IFilterValues
  {
    string ParameterName { get; }
    ReadOnlyCollection<string> ParameterValues { get; }
    void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
  }

  [ParseChildren(true), PersistChildren(false)]
  public class WebPartZone : Control
  {
    [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
    public ITemplate ZoneTemplate { get; set; }

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      if (ZoneTemplate != null)
      {
        ZoneTemplate.InstantiateIn(this);
      }
    }

    protected override void Render(HtmlTextWriter writer)
    {
      MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);
      foreach (Control control in Controls)
      {
        WebPart part = control as WebPart;
        if (part == null)
        {
          continue;
        }
        writer.Write("<div id='" + part.ClientID + "'>");
        renderContents.Invoke(part, new object[] { writer });
        writer.Write("</div>");
        // Mono's WebPart has no CreateEditorParts to call through: the part's own method is called, if it has one.
        MethodInfo createEditorParts = part.GetType().GetMethod("CreateEditorParts");
        if ((SPContext.Current.FormContext.FormMode == SPControlMode.Edit) && (createEditorParts != null))
        {
          foreach (EditorPart editor in (EditorPartCollection)createEditorParts.Invoke(part, null))
          {
            editor.RenderControl(writer);
          }
        }
      }
    }
  }
}
