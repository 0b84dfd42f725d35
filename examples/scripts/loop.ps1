while ($true) { Start-Sleep -Milliseconds 200 }
