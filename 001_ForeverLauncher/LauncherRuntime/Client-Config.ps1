# Client-Config.ps1 (body pending)
