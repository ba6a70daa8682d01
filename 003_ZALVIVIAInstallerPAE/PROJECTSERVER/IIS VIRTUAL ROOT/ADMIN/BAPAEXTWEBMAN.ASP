<%@ Language=VBScript %>
<%
' Portfolio Analyzer Extension: custom fields of the OLAP cube.
' The fields are read by the QYLIBSTD.SQL query number below.
Const BA_CUSTOM_FIELDS_SEL = 400010
%>
<html>
<head><title>Portfolio Analyzer Extension</title></head>
<body>
<h3>Custom fields (query 400010)</h3>
</body>
</html>
