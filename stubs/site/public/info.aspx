<%@ Page Language="C#" %>
<html><body><h1>Public page</h1><p>No sign-in needed here.</p></body></html>
