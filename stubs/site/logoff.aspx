<%@ Page Language="C#" %>
<script runat="server">
    void Page_Load(object sender, EventArgs e)
    {
        Response.Cookies.Add(new HttpCookie("PINSAFE", "") { Path = "/", Expires = DateTime.Now.AddDays(-1) });
    }
</script>
<html><body><h1>Signed off</h1><a href="/Default.aspx">Sign in again</a></body></html>
