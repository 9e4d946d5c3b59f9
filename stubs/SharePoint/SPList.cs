// Stand-in for SharePoint Server's lists, views, fields, queries and items (Microsoft.SharePoint.dll), read from
// App_Data/site.xml: <list title=".."> holds <field name=".." type=".."/>, <view name="..">CAML Where and OrderBy</view>
// and <item Field="value" .../>. Values come back typed by the field's type; the CAML is evaluated over the items.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
  /// <summary>
  /// Lists are built from site XML: fields go into a case-insensitive collection by name, views
  /// keep their CAML text, and GetItems parses a query's Where and OrderBy to filter and sort the
  /// items, with each value typed by its field through the item indexer. The enum has only seven of
  /// SharePoint's field types, where the real one has many more.
  /// </summary>
  public enum SPFieldType
  {
    Text,
    Number,
    Currency,
    DateTime,
    Choice,
    Lookup,
    User
  }

  public class SPNamedCollection<T>
  {
    private string kind;
    private Dictionary<string, T> items = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

    internal SPNamedCollection(string kind)
    {
      this.kind = kind;
    }

    internal void Add(string name, T item)
    {
      items[name] = item;
    }

    public T this[string name]
    {
      get
      {
        T item;
        if (!items.TryGetValue(name, out item))
        {
          throw new ArgumentException(kind + " '" + name + "' does not exist.");
        }
        return item;
      }
    }
  }

  public class SPList
  {
    private List<SPListItem> items = new List<SPListItem>();

    internal SPList(XElement list)
    {
      Fields = new SPNamedCollection<SPField>("Column");
      foreach (XElement field in list.Elements("field"))
      {
        Fields.Add((string)field.Attribute("name"), new SPField((string)field.Attribute("name"), (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)field.Attribute("type"))));
      }
      Views = new SPNamedCollection<SPView>("View");
      foreach (XElement view in list.Elements("view"))
      {
        Views.Add((string)view.Attribute("name"), new SPView(string.Concat(view.Elements())));
      }
      foreach (XElement item in list.Elements("item"))
      {
        items.Add(new SPListItem(this, item));
      }
    }

    public SPNamedCollection<SPField> Fields { get; private set; }
    public SPNamedCollection<SPView> Views { get; private set; }

    public SPListItemCollection GetItems(SPQuery query)
    {
      XElement caml = XElement.Parse("<Query>" + query.Query + "</Query>");
      XElement where = caml.Element("Where");
      IEnumerable<SPListItem> found = items.Where(item => (where == null) || item.Matches(where.Elements().First()));
      XElement orderBy = caml.Element("OrderBy");
      if (orderBy != null)
      {
        // Sorting is stable: sorting by the last key first leaves the first key in charge.
        foreach (XElement fieldRef in orderBy.Elements("FieldRef").Reverse())
        {
          string name = (string)fieldRef.Attribute("Name");
          if (((string)fieldRef.Attribute("Ascending") ?? "").ToUpperInvariant() == "FALSE")
          {
            found = found.OrderByDescending(item => item[name]);
          }
          else
          {
            found = found.OrderBy(item => item[name]);
          }
        }
      }
      return new SPListItemCollection(found.ToList());
    }
  }

  public class SPView
  {
    internal SPView(string query)
    {
      Query = query;
    }

    public string Query { get; private set; }
  }

  public class SPField
  {
    internal SPField(string internalName, SPFieldType type)
    {
      InternalName = internalName;
      Type = type;
    }

    public string InternalName { get; private set; }
    public SPFieldType Type { get; private set; }
  }

  public class SPQuery
  {
    public SPQuery()
    {
      Query = "";
    }

    public SPQuery(SPView view)
    {
      Query = view.Query;
    }

    public string Query { get; set; }
  }

  public class SPListItemCollection : ReadOnlyCollection<SPListItem>
  {
    internal SPListItemCollection(IList<SPListItem> items) : base(items)
    {
    }
  }

  public class SPListItem
  {
    private SPList list;
    private XElement item;

    internal SPListItem(SPList list, XElement item)
    {
      this.list = list;
      this.item = item;
    }

    // Numbers come back as double, dates as DateTime, all else (Lookup and User as "id;#Text") as written.
    public object this[string fieldName]
    {
      get
      {
        SPField field = list.Fields[fieldName];
        string value = (string)item.Attribute(field.InternalName);
        if (string.IsNullOrEmpty(value))
        {
          return null;
        }
        if ((field.Type == SPFieldType.Number) || (field.Type == SPFieldType.Currency))
        {
          return Double.Parse(value, CultureInfo.InvariantCulture);
        }
        if (field.Type == SPFieldType.DateTime)
        {
          return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        return value;
      }
    }

    internal bool Matches(XElement condition)
    {
      string op = condition.Name.LocalName;
      if (op == "And")
      {
        return condition.Elements().All(Matches);
      }
      if (op == "Or")
      {
        return condition.Elements().Any(Matches);
      }
      object value = this[(string)condition.Element("FieldRef").Attribute("Name")];
      if (op == "IsNull")
      {
        return value == null;
      }
      if (op == "IsNotNull")
      {
        return value != null;
      }
      if (value == null)
      {
        return false;
      }
      string wanted = (string)condition.Element("Value");
      string text = Convert.ToString(value, CultureInfo.InvariantCulture);
      // Lookup and User values are always compared by their text after ";#". This stub ignores
      // LookupId="TRUE", which makes SharePoint compare the id instead.
      if (text.Contains(";#"))
      {
        text = text.Substring(text.IndexOf(";#") + 2);
      }
      if (op == "Contains")
      {
        return text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
      }
      if (op == "BeginsWith")
      {
        return text.StartsWith(wanted, StringComparison.OrdinalIgnoreCase);
      }
      int c;
      if (value is double)
      {
        c = ((double)value).CompareTo(Double.Parse(wanted, CultureInfo.InvariantCulture));
      }
      else if (value is DateTime)
      {
        // Dates are always compared by day here. SharePoint's CAML also compares the time when the
        // Value element has IncludeTimeValue="TRUE", which this stub ignores.
        c = ((DateTime)value).Date.CompareTo(DateTime.Parse(wanted, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).Date);
      }
      else
      {
        c = String.Compare(text, wanted, StringComparison.OrdinalIgnoreCase);
      }
      switch (op)
      {
        case "Eq": return c == 0;
        case "Neq": return c != 0;
        case "Gt": return c > 0;
        case "Geq": return c >= 0;
        case "Lt": return c < 0;
        case "Leq": return c <= 0;
      }
      throw new ArgumentException("Unknown CAML element <" + op + ">.");
    }
  }
}
