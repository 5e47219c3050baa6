# Game-Runner.ps1 (body pending)
