<% ' MelvaTra: details of the task chosen on the tasks page. %>
<div id="baTaskDetails"></div>
