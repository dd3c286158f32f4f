<%@ Page Language="C#" %>
<%-- Stand-in logon page: the module checks the posted code; a post that reaches the page passed. --%>
<script runat="server">
    void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod == "POST")
        {
            Response.Redirect(string.IsNullOrEmpty(Request.QueryString["Source"]) ? "/" : Request.QueryString["Source"]);
        }
    }
</script>
<html><body>
<h1>Sign in</h1>
<form method="post">
  <label>Username <input name="username" /></label>
  <label>One-time code <input name="otc" /></label>
  <button type="submit">Sign in</button>
</form>
</body></html>
