# Installs MelraFen 2026 Free for the current user: copies the program from the payload's "app"
# folder to LocalApplicationData\Programs\MelraFen 2026 Free and makes Desktop and Start-menu
# shortcuts. Run by the setup program with no arguments and no window, so it never prompts.
# Exit code 0 means installed; any failure writes the error and exits 1.
$ErrorActionPreference = 'Stop'
try {
    $product = 'MelraFen 2026 Free'
    $source = Join-Path $PSScriptRoot 'app'
    if (-not (Test-Path -LiteralPath $source)) { throw "Cartella del programma non trovata nel pacchetto: $source" }
    $localData = [Environment]::GetFolderPath('LocalApplicationData', 'Create')
    if ([string]::IsNullOrEmpty($localData)) { throw 'Cartella LocalApplicationData non disponibile.' }
    $target = Join-Path (Join-Path $localData 'Programs') $product
    New-Item -ItemType Directory -Force -Path $target | Out-Null
    Copy-Item -Path (Join-Path $source '*') -Destination $target -Recurse -Force
    $exe = Join-Path $target 'LanmeTra.exe'
    if (-not (Test-Path -LiteralPath $exe)) { throw "LanmeTra.exe non copiato in $target" }

    $shell = $null
    try { $shell = New-Object -ComObject WScript.Shell } catch { $shell = $null }
    foreach ($folder in @('Desktop', 'Programs')) {
        $dir = [Environment]::GetFolderPath($folder)
        if ($null -eq $shell -or [string]::IsNullOrEmpty($dir)) { continue }
        $link = $shell.CreateShortcut((Join-Path $dir "$product.lnk"))
        $link.TargetPath = $exe
        $link.WorkingDirectory = $target
        $link.IconLocation = $exe
        $link.Save()
    }
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
