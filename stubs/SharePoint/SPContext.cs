// Stand-in for SharePoint Server's context, site, web and user (Microsoft.SharePoint.dll), which no registry serves.
// Its content is the web application's App_Data/site.xml: the root element is the site and its root web,
// with the site's URL, the current user and the locale; its <web name=".."> elements are the site's other webs.
using System;
using System.Globalization;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
  public class SPContext
  {
    public static SPContext Current
    {
      get
      {
        HttpContext http = HttpContext.Current;
        SPContext context = (SPContext)http.Items[typeof(SPContext)];
        if (context == null)
        {
          context = new SPContext(XElement.Load(http.Server.MapPath("~/App_Data/site.xml")));
          context.FormContext = new SPFormContext();
          context.FormContext.FormMode = (http.Request.QueryString["ToolPaneView"] == "2") ? SPControlMode.Edit : SPControlMode.Display;
          http.Items[typeof(SPContext)] = context;
        }
        return context;
      }
    }

    private SPContext(XElement site)
    {
      Site = new SPSite(site);
      Web = Site.RootWeb;
    }

    public SPSite Site { get; private set; }
    public SPWeb Web { get; private set; }
    public SPFormContext FormContext { get; private set; }
  }

  public class SPFormContext
  {
    public SPControlMode FormMode { get; set; }
  }

  public class SPSite
  {
    private XElement site;

    internal SPSite(XElement site)
    {
      this.site = site;
      Url = (string)site.Attribute("url");
      RootWeb = new SPWeb(site, site);
    }

    public string Url { get; private set; }
    public SPWeb RootWeb { get; private set; }

    public SPWeb OpenWeb(string name)
    {
      foreach (XElement web in site.Elements("web"))
      {
        if ((string)web.Attribute("name") == name)
        {
          return new SPWeb(site, web);
        }
      }
      // An unknown name throws here, whereas SharePoint's OpenWeb returns a web whose Exists is
      // false.
      throw new ArgumentException("There is no Web named \"" + name + "\".");
    }
  }

  public class SPWeb : IDisposable
  {
    internal SPWeb(XElement site, XElement web)
    {
      CurrentUser = new SPUser((string)site.Attribute("user"), (string)site.Attribute("email"));
      Locale = new CultureInfo((string)site.Attribute("locale"));
      Lists = new SPNamedCollection<SPList>("List");
      foreach (XElement list in web.Elements("list"))
      {
        Lists.Add((string)list.Attribute("title"), new SPList(list));
      }
    }

    public SPUser CurrentUser { get; private set; }
    public CultureInfo Locale { get; private set; }
    public SPNamedCollection<SPList> Lists { get; private set; }

    // Closes a web opened by SPSite.OpenWeb; its lists are gone after that.
    public void Dispose()
    {
      Lists = null;
    }
  }

  public class SPUser
  {
    internal SPUser(string name, string email)
    {
      Name = name;
      Email = email;
    }

    public string Name { get; private set; }
    public string Email { get; private set; }
  }
}
