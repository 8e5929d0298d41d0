# Starts the launcher (CONNECT_EXE) in its --services mode and exits with its code. Out-Null makes
# Windows PowerShell wait for the GUI program.
& $env:CONNECT_EXE --services | Out-Null
exit $LASTEXITCODE
