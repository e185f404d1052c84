<%@ Control Language="C#" AutoEventWireup="true" Inherits="time.track_portal.SelectionTree" %>
<dx:ASPxDropDownEdit ID="DdNodes" runat="server" />
<dx:ASPxTreeList ID="TreeDeps" runat="server" ExpandDepth="1" EnableViewState="false" />
