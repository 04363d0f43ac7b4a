# Example script: one statement of each case
MessageBox "Started" -Title Demo
Wait -seconds:$delay
OpenUrl https://example.com
MessageBox "Text" "Title" "extra"
Get-Date
Wait -Seconds 1 -Seconds 2
