function Get-Greeting($name) { "Hello, $name" }
