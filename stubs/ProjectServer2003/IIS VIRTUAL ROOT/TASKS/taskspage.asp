<html><head><title>Tasks</title></head><body><h3>Tasks</h3></body></html>
