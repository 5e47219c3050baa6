# Local-Tasks.ps1 (body pending)
