# Client-Stats.ps1 (body pending)
