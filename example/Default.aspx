<%@ Page Language="C#" %>
<%@ Register TagPrefix="LorleTix" Namespace="LorleTix" Assembly="AEChart" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="Portal" Namespace="Microsoft.SharePoint.Portal.WebControls" Assembly="Microsoft.SharePoint" %>
<script runat="server">
  // SharePoint's web part manager connects the parts; Mono has none, so the page calls the consumer method.
  protected void Page_Load(object sender, EventArgs e)
  {
    Chart.SetConsumerFilterConnection(RegionFilter);
  }
</script>
<html>
<head><title>AEChart example</title></head>
<body>
<form runat="server">
<WebPartPages:WebPartZone ID="Zone" runat="server">
  <ZoneTemplate>
    <Portal:QueryStringFilterWebPart ID="RegionFilter" runat="server" FilterName="Region" QueryStringParameterName="region" />
    <LorleTix:AEChart ID="Chart" runat="server" ListName="Sales" DataField="Amount" LabelField="Region" AggregationType="Sum" ChartType="VerticalBar" ChartTitle="Sales by Region" SearchFilter="@Region;Product;#SaleDate>=;$Region/reset=Reset" Footer="{count} sales" />
  </ZoneTemplate>
</WebPartPages:WebPartZone>
</form>
</body>
</html>
