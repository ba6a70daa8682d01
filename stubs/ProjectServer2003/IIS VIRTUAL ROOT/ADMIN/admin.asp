<html><head><title>Project Server Administration</title></head><body><h3>Administration</h3></body></html>
