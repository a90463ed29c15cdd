<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="PT" Namespace="RaldeNo.SharePoint.PTWebPart.WebParts.PTWebPart" Assembly="RaldeNo.SharePoint.PTWebPart" %>
<!DOCTYPE html>
<html>
<head><title>PTWebPart example</title></head>
<body>
  <WebPartPages:WebPartZone ID="Main" runat="server">
    <PT:PTWebPart ID="Gallery" runat="server" ListTitle="Pictures" SortField="Created" SortOrder="Descending" RowLimit="0" ShowAsImageSet="true" IncludeJQuery="true" />
  </WebPartPages:WebPartZone>
</body>
</html>
