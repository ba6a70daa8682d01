<%@ Language=VBScript %>
<% ' MelvaTra: the tasks page with a link to each task's details. %>
<html>
<head><title>Tasks</title></head>
<body>
<h3>Tasks</h3>
<!-- #include file="batdetails.asp" -->
</body>
</html>
