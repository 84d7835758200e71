# Adds the "Obremex Receipt" printer queue for a receipt printer on USB or on the network, with Windows' own
# "Generic / Text Only" driver: the till sends its ESC/POS bytes raw, so no maker's driver is needed.
# Settings > Printer runs it elevated. -IpAddress or -UsbPort skip the questions.
param([string]$IpAddress, [string]$UsbPort)
$ErrorActionPreference = 'Stop'
$name = 'Obremex Receipt'
$driver = 'Generic / Text Only'
try {
    if (-not (Get-PrinterDriver -Name $driver -ErrorAction SilentlyContinue)) { Add-PrinterDriver -Name $driver }
    if (-not $IpAddress -and -not $UsbPort) {
        $usb = @(Get-PrinterPort | Where-Object { $_.Name -like 'USB*' } | ForEach-Object { $_.Name })
        if ($usb.Count -gt 0) { Write-Host "USB printer ports on this PC: $($usb -join ', ')" }
        $answer = Read-Host "Network printer: type its IP address. USB printer: press Enter"
        if ($answer.Trim()) { $IpAddress = $answer.Trim() }
        elseif ($usb.Count -eq 0) { throw 'No USB printer found - plug the printer in, switch it on and run this again.' }
        elseif ($usb.Count -eq 1) { $UsbPort = $usb[0] }
        else {
            $UsbPort = Read-Host "Which USB port? (Enter for $($usb[-1]))"
            if (-not $UsbPort.Trim()) { $UsbPort = $usb[-1] }
        }
    }
    if ($IpAddress) {
        $port = "IP_$IpAddress"
        if (-not (Get-PrinterPort -Name $port -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $port -PrinterHostAddress $IpAddress }
    } else { $port = $UsbPort.Trim() }
    if (Get-Printer -Name $name -ErrorAction SilentlyContinue) { Set-Printer -Name $name -DriverName $driver -PortName $port }
    else { Add-Printer -Name $name -DriverName $driver -PortName $port }
    Write-Host "Done: '$name' prints to $port. In the till, tap it in Settings > Printer, then Test print." -ForegroundColor Green
} catch {
    Write-Host ("Not installed: " + $_.Exception.Message) -ForegroundColor Red
}
Read-Host 'Press Enter to close'
