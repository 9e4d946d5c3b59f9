/*
 * Hosts the example site in-process for the tests. Site copies the example page, its site.xml and
 * the test assemblies into a fresh temporary folder, then runs requests through a Runner that
 * lives in the ASP.NET host's application domain. It keeps the last page and its HTML so that
 * PostBack can send that page's form back. Request turns a page, a query and an optional form body
 * into a GET or a POST. Parallel test runs are turned off because this state is static and shared.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorleTix.Tests
{
  // Serves a copy of example/ in-process, as NOTES.md describes: Mono compiles the pages on their first request.
  public class Site
  {
    private static Runner runner;
    private static string dir;
    private static string lastPage;
    private static string lastHtml;

    public static string Get(string page, string query = "", string body = null)
    {
      // The host is created once per test run; every later call reuses it and its folder.
      if (runner == null)
      {
        string example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
        dir = Path.Combine(Path.GetTempPath(), "aechart-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "App_Data"));
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        File.Copy(Path.Combine(example, "Default.aspx"), Path.Combine(dir, "Default.aspx"));
        File.Copy(Path.Combine(example, "App_Data/site.xml"), Path.Combine(dir, "App_Data/site.xml"));
        foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
        {
          // The host domain loads its types, Runner included, from the folder's bin, so every
          // assembly beside the tests is copied there.
          File.Copy(dll, Path.Combine(dir, "bin", Path.GetFileName(dll)));
        }
        runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", dir);
      }
      lastPage = page;
      lastHtml = runner.Process(page, query, body);
      return lastHtml;
    }

    // Posts the last page back with its view state and the given form fields ("name=value&..."), as its form does.
    public static string PostBack(string fields)
    {
      // The hidden view state and event validation fields are read from the last response,
      // HTML-decoded and then URL-encoded, as the form would post them.
      foreach (Match hidden in Regex.Matches(lastHtml, "name=\"(__VIEWSTATE|__EVENTVALIDATION)\" id=\"\\w+\" value=\"([^\"]*)\""))
      {
        fields += "&" + hidden.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(hidden.Groups[2].Value));
      }
      return Get(lastPage, "", fields);
    }

    // The example page with its chart set up by the given attributes, and the connection made by pageLoad.
    public static string Chart(string attributes, string query = "", string pageLoad = "Chart.SetConsumerFilterConnection(RegionFilter);")
    {
      Get("Default.aspx");
      // The name comes from a hash of the attributes and the page load code, cast to uint so it
      // has no minus sign; the same setup writes the same file again.
      string page = "p" + (uint)(attributes + pageLoad).GetHashCode() + ".aspx";
      string text = File.ReadAllText(Path.Combine(dir, "Default.aspx")).Replace("Chart.SetConsumerFilterConnection(RegionFilter);", pageLoad);
      // The whole AEChart tag is replaced by a self-closing one with ID Chart and only the given
      // attributes.
      text = Regex.Replace(text, "<LorleTix:AEChart [^>]*>", "<LorleTix:AEChart ID=\"Chart\" runat=\"server\" " + attributes + " />");
      File.WriteAllText(Path.Combine(dir, page), text);
      return Get(page, query);
    }
  }

  public class Runner : MarshalByRefObject
  {
    public string Process(string page, string query, string body)
    {
      StringWriter output = new StringWriter();
      HttpRuntime.ProcessRequest(new Request(page, query, body, output));
      return output.ToString();
    }

    /// <summary>
    /// A null lease never expires, so the static runner stays usable for all tests of the run.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;
    }
  }

  public class Request : SimpleWorkerRequest
  {
    private string body;

    public Request(string page, string query, string body, TextWriter output) : base(page, query, output)
    {
      this.body = body;
    }

    public override string GetHttpVerbName()
    {
      return (body == null) ? "GET" : "POST";
    }

    public override string GetKnownRequestHeader(int index)
    {
      if (index == HeaderUserAgent) {return "Mozilla/5.0 (X11; Linux x86_64; rv:120.0) Gecko/20100101 Firefox/120.0";}
      // A posted body is declared as form fields, with its length in UTF-8 bytes to match the
      // bytes that GetPreloadedEntityBody returns.
      if ((body != null) && (index == HeaderContentType)) {return "application/x-www-form-urlencoded";}
      if ((body != null) && (index == HeaderContentLength)) {return Encoding.UTF8.GetByteCount(body).ToString();}
      return base.GetKnownRequestHeader(index);
    }

    public override byte[] GetPreloadedEntityBody()
    {
      return (body == null) ? null : Encoding.UTF8.GetBytes(body);
    }

    /// <summary>
    /// The whole body is handed over preloaded, so no further entity body is read.
    /// </summary>
    public override bool IsEntireEntityBodyIsPreloaded()
    {
      return true;
    }
  }
}
