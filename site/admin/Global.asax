<%@ Application Inherits="GARVEDOR.Base.MvcApplication" Language="C#" %>
