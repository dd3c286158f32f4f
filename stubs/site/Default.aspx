<%@ Page Language="C#" %>
<html><body><h1>Protected page</h1><p>Signed in at <%= DateTime.Now %>.</p><a href="/logoff.aspx">Sign off</a></body></html>
