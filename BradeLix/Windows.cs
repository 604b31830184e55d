/*
 * Starts the desktop app and ties a cinema profile to a reception folder on a specific disk. Main
 * either hands off to the installer or allows one running copy per user. It then makes sure the
 * profile has a cinema name, showing ProfileForm on first run, before opening ReceiverForm.
 * ProfileForm edits a copy of the profile, validates the fields and stamps the folder's volume
 * serial from ReceptionDisk before saving. ReceptionDisk.Check later compares that stamp with the
 * disk actually present and proves the folder is writable.
 */
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BradeLix;

public sealed class ProfileForm : Form
{
    private readonly TextBox name, email, phone, destination;
    public CinemaProfile Profile { get; }

    public ProfileForm(CinemaProfile original, bool initial)
    {
        // A JSON round-trip gives a separate copy, so edits reach Profile and the caller's object
        // is left as it was.
        Profile = JsonSerializer.Deserialize<CinemaProfile>(JsonSerializer.Serialize(original))!;
        Icon = Branding.Icon;
        Text = initial ? "Bienvenido a ZALVILIA EDELIVERY" : "Datos del cine";
        ClientSize = new(600, 545); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Font = new("Segoe UI", 10f); BackColor = Color.White;
        var logo = new PictureBox { Image = Brand.LoadLogo(), SizeMode = PictureBoxSizeMode.Zoom };
        logo.SetBounds(25, 15, 235, 65); Controls.Add(logo);
        Controls.Add(new Label { Text = initial ? "Configuremos esta computadora para tu cine." : "Podés actualizar los datos y la carpeta predeterminada.", AutoSize = false });
        Controls[^1].SetBounds(25,90,550,25);
        // Each row puts its label at y and its text box 25 pixels lower, which is why the rows sit
        // 70 pixels apart.
        void Row(string text, TextBox box, int y) { var l=new Label{Text=text}; l.SetBounds(25,y,200,23); box.SetBounds(25,y+25,550,30); Controls.Add(l); Controls.Add(box); }
        // The destination box is read-only, so the folder can only come from the Elegir dialog or
        // the saved profile.
        name=new(); email=new(); phone=new(); destination=new TextBox { ReadOnly=true };
        Row("Nombre del cine *", name, 125); name.Text=Profile.CinemaName;
        Row("Mail de contacto (opcional)", email, 195); email.Text=Profile.Email;
        Row("Celular de contacto (opcional)", phone, 265); phone.Text=Profile.Phone;
        var folderLabel=new Label{Text="Carpeta predeterminada de recepción *"}; folderLabel.SetBounds(25,335,440,24); Controls.Add(folderLabel);
        destination.SetBounds(25,363,425,30); destination.Text=Profile.DefaultFolder; Controls.Add(destination);
        var choose=new Button{Text="Elegir..."}; choose.SetBounds(460,361,115,34); Controls.Add(choose);
        choose.Click += (_,_) => { using var d=new FolderBrowserDialog{Description="Carpeta de recepción, no de ingesta automática",UseDescriptionForTitle=true}; if(d.ShowDialog()==DialogResult.OK) destination.Text=d.SelectedPath; };
        var automatic=new CheckBox{Text="Descargar automáticamente las nuevas entregas",Checked=Profile.AutomaticDownloads,AutoSize=true}; automatic.SetBounds(25,410,550,28); Controls.Add(automatic);
        var scheduleInfo=new Label{Text="Consulta a la 01:00. Usa cuatro conexiones; descarga y verifica.",AutoSize=false}; scheduleInfo.SetBounds(25,443,550,35); Controls.Add(scheduleInfo);
        var ok=new Button{Text=initial ? "Guardar y comenzar" : "Guardar cambios",BackColor=Color.FromArgb(0,178,207),ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; ok.SetBounds(365,495,210,35); Controls.Add(ok); AcceptButton=ok;
        ok.Click += (_,_) => {
            // Each failed check shows a message and returns, leaving the dialog open with
            // DialogResult unset.
            if(string.IsNullOrWhiteSpace(name.Text)||string.IsNullOrWhiteSpace(destination.Text)){MessageBox.Show("Ingresá el nombre del cine y elegí la carpeta de recepción.");return;}
            // An empty mail is accepted; only a non-blank mail must parse as an address.
            if(email.Text.Trim()!="" && !MailAddress.TryCreate(email.Text.Trim(),out _)){MessageBox.Show("Revisá el mail de contacto.");return;}
            if(name.Text.Trim().Length>100||phone.Text.Trim().Length>40){MessageBox.Show("Nombre o celular demasiado largo.");return;}
            if(!Path.IsPathFullyQualified(destination.Text)){MessageBox.Show("Elegí una carpeta válida.");return;}
            // Turning automatic downloads on or off clears any pause, while re-saving the same
            // setting keeps it.
            if(Profile.AutomaticDownloads!=automatic.Checked)Profile.AutomaticDownloadsPaused=false;
            Profile.AutomaticDownloads = automatic.Checked; Profile.CinemaName=name.Text.Trim();Profile.Email=email.Text.Trim();Profile.Phone=phone.Text.Trim();Profile.DefaultFolder=destination.Text;
            // The folder's volume serial is stored so that ReceptionDisk.Check can later tell a
            // different disk mounted at the same path.
            try{Profile.DestinationVolumeId=ReceptionDisk.Identity(destination.Text);}catch(IOException x){MessageBox.Show(x.Message);return;}
            // Only a successful save sets DialogResult to OK, which Main needs in order to
            // continue.
            try{Profile.Save();DialogResult=DialogResult.OK;Close();}catch(IOException){MessageBox.Show("No se pudo guardar el perfil en esta computadora.");}
        };
    }
    /// <summary>
    /// The logo comes from Brand.LoadLogo, and its image is disposed here along with the form.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) foreach (var picture in Controls.OfType<PictureBox>()) picture.Image?.Dispose(); base.Dispose(disposing); }
}

static class ReceptionDisk
{
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool GetVolumeInformation(string? root,StringBuilder? name,uint nameSize,out uint serial,out uint maximumComponentLength,out uint flags,StringBuilder? fileSystem,uint fileSystemSize);
    public static string Identity(string folder)
    {
        // GetFullPath resolves relative input first, so the root is a drive or share root such as
        // "D:\".
        // A share root comes without its trailing backslash, which the volume query requires.
        var root = Path.GetPathRoot(Path.GetFullPath(folder))!;
        // For example, a share root such as \\server\share becomes \\server\share\ here.
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
        // Missing roots get a readable message before the native call, for example an unplugged
        // drive letter.
        if (!Directory.Exists(root)) throw new IOException("Conectá la unidad de recepción y volvé a intentar.");
        if (!GetVolumeInformation(root,null,0,out var serial,out _,out _,null,0)) throw new IOException("Windows no permite acceder a la unidad. Revisá la conexión y los permisos.");
        // Formats the serial as eight upper-case hex digits, so 0x1A2B becomes "00001A2B".
        return serial.ToString("X8");
    }
    /// <summary>
    /// Throws IOException if the disk differs from the stored identity or the folder cannot be
    /// written.
    /// </summary>
    public static void Check(string folder, string expectedIdentity)
    {
        var current = Identity(folder);
        // An empty expected identity skips the comparison and only the write test runs.
        if (expectedIdentity != "" && current != expectedIdentity) throw new IOException("La unidad conectada no es la elegida. Conectá el disco original o confirmá otro destino con Cambiar destino.");
        Directory.CreateDirectory(folder);
        // CreateNew with a random name avoids clashing with an existing file, and DeleteOnClose
        // removes the probe when the stream is disposed.
        using var stream = new FileStream(Path.Combine(folder, ".zalvilia-write-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose);
        // Flush(true) pushes the byte to the disk, so a write failure shows up here rather than
        // later.
        stream.WriteByte(0); stream.Flush(true);
    }
}

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Either an executable name starting with "Instalar-" or a --install argument runs the
        // installer instead of the app.
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "").StartsWith("Instalar-", StringComparison.OrdinalIgnoreCase) || Environment.GetCommandLineArgs().Contains("--install"))
        {
            Install.Run();
            return;
        }
        // The mutex name includes the user name in the Local namespace, so each user session can
        // have one copy.
        using var mutex = new Mutex(true, @"Local\ZALVILIA-eDelivery-" + Environment.UserName, out var created);
        if (!created) { MessageBox.Show("ZALVILIA ya está abierto. Buscá su icono junto al reloj de Windows."); return; }
        var profile = CinemaProfile.Load();
        // Setup runs when no profile loads or it has no cinema name; a loaded profile is passed in
        // so its other fields are kept.
        if (profile is null || string.IsNullOrWhiteSpace(profile.CinemaName))
        {
            using var setup = new ProfileForm(profile ?? new(), true);
            // Closing setup without saving exits the app.
            if (setup.ShowDialog() != DialogResult.OK) return;
            profile = setup.Profile;
        }
        Application.Run(new ReceiverForm(profile));
    }
}
