"Version is " + $FBVariables["Version"]
$FBVariables["Result"] = "built " + $FBVariables["Version"]
Write-Warning "careful"
Write-Error "a non-terminating error"
Write-Verbose "some detail" -Verbose
Write-Debug "debug detail" -Debug
Write-Progress -Activity "Building" -Status "half way" -PercentComplete 50
"Triggers: " + $FBTriggerFiles.Count + " first " + $FBTriggerFiles.Items(0).FileName + " " + $FBTriggerFiles.Items(0).Action
"Constant: $Company"
try { $Company = "changed" } catch { "Cannot change constant: " + $_.Exception.Message }
"Host object: " + $BuildInfo.Name + " " + $BuildInfo.Number + " parent " + $BuildInfo.Parent.Name + " / " + $BuildInfo.Describe()
"Wrapper types: " + $BuildInfo.GetType().FullName + " " + ($BuildInfo.GetType() -eq $BuildInfo.Parent.GetType())
Import-Module Greeting
Get-Greeting "host"
