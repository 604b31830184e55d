/*
 * Installs or updates the receiver for the current user after a confirmation prompt. Files are
 * copied into a uniquely named staging folder and checked for the required executable and config.
 * Staging is then swapped in for the previous folder, which is kept as a backup until the move
 * succeeds. Afterwards the code creates desktop and Start menu shortcuts, registers a per-user
 * startup entry and launches the installed receiver. The listed I/O, permission, Win32 and COM
 * failures end in an error message.
 */
using System.ComponentModel;
using Microsoft.Win32;

namespace BradeLix;

internal static class Install
{
    public static void Run()
    {
        var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALVILIA", "Aplicacion");
        // An existing receiver executable marks this run as an update, which only changes the
        // prompt and final message texts.
        var isUpdate = File.Exists(Path.Combine(installDir, "ZALVILIA-Receptor.exe"));
        if (MessageBox.Show(isUpdate ? "Se actualizará ZALVILIA EDELIVERY. Se cerrará el receptor y se conservarán los datos del cine, su vinculación y las descargas guardadas.\n\n¿Continuar?" : "Se instalará ZALVILIA EDELIVERY para tu usuario de Windows.\n\n¿Continuar?", "ZALVILIA EDELIVERY", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        try
        {
            var source = Path.GetFullPath(AppContext.BaseDirectory);
            var destination = Path.GetFullPath(installDir);
            // GUID suffixes keep the staging and backup folders from colliding with leftovers of
            // earlier interrupted runs.
            var staging = destination + ".nueva-" + Guid.NewGuid().ToString("N");
            var backup = destination + ".anterior-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(staging);
            try
            {
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(source, file);
                    // Leave out *.zalvilia.json files and Instalar-* files, so they are never
                    // copied into the installed folder.
                    if (relative.EndsWith(".zalvilia.json", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetFileName(relative).StartsWith("Instalar-", StringComparison.OrdinalIgnoreCase)) continue;
                    var target = Path.Combine(staging, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, true);
                }
                // This check runs before the old receiver is closed, so an incomplete package
                // leaves the current installation and the running receiver untouched.
                foreach (var required in new[] { "ZALVILIA-Receptor.exe", "ZALVILIA-Receptor.exe.config" })
                    if (!File.Exists(Path.Combine(staging, required)))
                        throw new IOException("El paquete de instalación está incompleto.");

                // The receiver must have exited before its folder can be moved; this step throws
                // if the user declines or the process fails to stop.
                ClosePrevious(destination);
                var hadPrevious = Directory.Exists(destination);
                if (hadPrevious) Directory.Move(destination, backup);
                try { Directory.Move(staging, destination); }
                catch
                {
                    // Conservar siempre una instalación utilizable si la operación se interrumpe.
                    if (hadPrevious && !Directory.Exists(destination)) Directory.Move(backup, destination);
                    throw;
                }
                // Backup removal is best effort, so a locked leftover does not undo an install
                // that already succeeded.
                try { if (Directory.Exists(backup)) Directory.Delete(backup, true); } catch { }
            }
            finally
            {
                // Staging still exists only when the swap did not happen, for example after a
                // failed copy, check or move.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }

            var exePath = Path.Combine(destination, "ZALVILIA-Receptor.exe");
            if (!File.Exists(exePath)) throw new IOException("Falta el ejecutable del receptor.");

            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("No se pudo crear el acceso directo.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            // The desktop and Start menu Programs folders each get the same shortcut, pointing at
            // the installed executable and using its first icon.
            var locations = new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
            foreach (string location in locations)
            {
                dynamic shortcut = shell.CreateShortcut(Path.Combine(location, "ZALVILIA EDELIVERY.lnk"));
                shortcut.TargetPath = exePath; shortcut.WorkingDirectory = destination; shortcut.IconLocation = exePath + ",0";
                shortcut.Description = "Distribución digital de DCP para Cines"; shortcut.Save();
                // Released explicitly so the shell's COM objects are freed now rather than at
                // garbage collection.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            }
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            // The per-user Run value starts the receiver at each logon with the --background
            // argument.
            using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
                run.SetValue("ZALVILIA eDelivery", $"\"{exePath}\" --background");
            MessageBox.Show(isUpdate ? "Actualización terminada. Se abrirá ZALVILIA EDELIVERY con los datos de tu cine." : "Instalación terminada. Se abrirá ZALVILIA EDELIVERY para completar los datos del cine e ingresar su código.", "ZALVILIA EDELIVERY");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = destination });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or System.Runtime.InteropServices.COMException)
        {
            MessageBox.Show("No se pudo instalar. Cerrá el receptor si estaba abierto y comprobá permisos y espacio.\n\n" + ex.Message, "Instalación ZALVILIA");
        }
    }

    /// <summary>
    /// Sets the named event for running receivers first. It then finds each process of that name
    /// whose executable is the installed one. It gives each up to 15 seconds to exit on its own,
    /// then asks the user before killing it and waits 10 more seconds.
    /// </summary>
    private static void ClosePrevious(string destination)
    {
        using var evt = new EventWaitHandle(false, EventResetMode.ManualReset, UpdateSignal.Name);
        evt.Set();
        var target = Path.GetFullPath(Path.Combine(destination, "ZALVILIA-Receptor.exe"));
        try
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("ZALVILIA-Receptor"))
            {
                using (process)
                {
                    string? fileName;
                    // Reading MainModule can throw for processes that cannot be inspected, such as
                    // another user's; those are skipped rather than killed.
                    try { fileName = process.MainModule?.FileName; } catch { continue; }
                    if (fileName is null || !string.Equals(Path.GetFullPath(fileName), target, StringComparison.OrdinalIgnoreCase)) continue;
                    if (process.WaitForExit(15_000)) continue;
                    if (MessageBox.Show("La versión anterior sigue abierta. Para actualizar hay que cerrarla. Se conservarán los bloques de descarga ya guardados. ¿Cerrar y continuar?", "Actualizar ZALVILIA EDELIVERY", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        throw new IOException("Actualización cancelada; el cliente anterior sigue abierto.");
                    process.Kill();
                    if (!process.WaitForExit(10_000)) throw new IOException("El cliente anterior no terminó. Volvé a intentar.");
                }
            }
        }
        // Clear the signal so receivers started later do not exit at once.
        // It is cleared also when the update is cancelled or the old receiver does not end.
        finally { evt.Reset(); }
    }
}
