<%@ Application Inherits="Telravio.Global" Language="C#" %>
