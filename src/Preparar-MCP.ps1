# Prepares the Python that runs the ZallaNor add-in's MCP connector for Claude: the add-in's own
# environment, the python folder of its data folder, made from ArcGIS Pro's Python. The add-in does
# the same when it configures Claude; run this by hand when that step failed.
param([string]$ProPython = (Join-Path $env:ProgramFiles "ArcGIS\Pro\bin\Python\envs\arcgispro-py3\python.exe"))
$environment = Join-Path $env:LOCALAPPDATA "ZallaNorArcGISPro\python"
# The connector needs only the standard library, so the environment is made without pip.
& $ProPython -m venv --without-pip $environment
if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
Write-Host "Python del conector listo: $(Join-Path $environment 'Scripts\python.exe'). Vuelve a conectar Claude desde el panel ZallaNor."
