/*
 * Keeps a local resource archive in step with the update server and then starts the game. Main
 * shows a small progress window and runs the work on a background thread once the window is shown.
 * Update reads the expected SHA-256 from the server and compares it with the local archive. When
 * they differ, it downloads the archive to a temporary file, checks its size and hash, and swaps
 * it into place. Get and Hash are shared helpers. All UI changes from the worker thread go through
 * form.Invoke.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class DaldeviaLauncher {
    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Resources = Path.Combine(Folder, "data.zip");
    private static readonly string UpdateRoot = ConfigurationManager.AppSettings["UpdateRoot"] ?? "https://updates.example/atualizador-windows-860/";
    /// <summary>
    /// Upper bound on the download size, 350 MiB, which is 367001600 bytes.
    /// </summary>
    private const long MaxResourceBytes = 350L * 1024 * 1024;
    [STAThread]
    private static void Main(string[] args) {
        // The DirectX build is chosen when the executable's name ends in "_DX" (case-insensitive)
        // or when "--dx" is passed.
        bool dx = Path.GetFileNameWithoutExtension(Application.ExecutablePath)
            .EndsWith("_DX", StringComparison.OrdinalIgnoreCase) || Array.IndexOf(args, "--dx") >= 0;
        bool verifyOnly = Array.IndexOf(args, "--verificar-atualizacao") >= 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Form form = new Form { Text = "PriroVo 8.60", Width = 440, Height = 130, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog };
        Label status = new Label { Left = 16, Top = 15, Width = 395, Height = 22, Text = "Verificando atualização..." };
        ProgressBar progress = new ProgressBar { Left = 16, Top = 44, Width = 391, Height = 19, Style = ProgressBarStyle.Marquee };
        form.Controls.Add(status); form.Controls.Add(progress);
        // The work runs on a background thread so the window keeps painting during network and
        // disk I/O. Shown fires once the handle exists, so form.Invoke is valid from the start.
        form.Shown += delegate {
            new Thread(delegate() {
                string result = "";
                try {
                    // The named mutex keeps concurrent launchers in the session from updating at
                    // the same time. An abandoned mutex still grants ownership, which is why it
                    // counts as acquired and the ReleaseMutex in finally stays valid.
                    using (var updateLock = new Mutex(false, @"Local\PriroVo860ClientUpdate")) {
                        bool acquired;
                        try { acquired = updateLock.WaitOne(TimeSpan.FromSeconds(120)); }
                        catch (AbandonedMutexException) { acquired = true; }
                        if (!acquired) throw new IOException("Outra atualização ainda está em andamento.");
                        try { result = Update(form, status, progress); }
                        finally { updateLock.ReleaseMutex(); }
                    }
                }
                catch (Exception ex) { result = ex.GetType().Name + " " + ex.Message; }
                // In verify-only mode the result is only written to the log. Otherwise the game
                // starts whenever an archive exists, even if the update failed.
                if (verifyOnly) File.WriteAllText(Path.Combine(Folder, "atualizacao-verificada.log"), result, System.Text.Encoding.UTF8);
                else if (File.Exists(Resources)) {
                    string target = Path.Combine(Folder, dx ? "PriroVo-Game-DX.exe" : "PriroVo-Game.exe");
                    try { Process.Start(new ProcessStartInfo(target) { WorkingDirectory = Folder, UseShellExecute = false }); }
                    catch (Exception ex) { form.Invoke(new Action(delegate { MessageBox.Show(form, ex.Message, "Erro ao abrir o PriroVo", MessageBoxButtons.OK, MessageBoxIcon.Error); })); }
                }
                else form.Invoke(new Action(delegate { MessageBox.Show(form, "Os arquivos do jogo estão indisponíveis. Extraia o ZIP completo ou tente novamente.", "PriroVo 8.60", MessageBoxButtons.OK, MessageBoxIcon.Warning); }));
                // Closing the form ends Application.Run. InvalidOperationException is ignored for
                // when the form is already gone.
                try { form.Invoke(new Action(form.Close)); } catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);
    }
    private static string Update(Form form, Label status, ProgressBar progress) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.CheckCertificateRevocationList = true;
        string remote;
        using (var response = Get(UpdateRoot + "release-win.txt"))
        using (var stream = response.GetResponseStream()) {
            // 80 bytes holds the 64 hex characters plus surrounding whitespace. Longer content is
            // cut off here and then fails the regex.
            byte[] buffer = new byte[80];
            int offset = 0, read;
            while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) != 0) offset += read;
            remote = System.Text.Encoding.ASCII.GetString(buffer, 0, offset).Trim().ToLowerInvariant();
        }
        if (!Regex.IsMatch(remote, @"\A[0-9a-f]{64}\z")) throw new InvalidDataException("Versão de atualização inválida.");
        // If the hashes match, nothing is downloaded and the result is "ATUAL".
        if (File.Exists(Resources) && remote == Hash(Resources)) return "ATUAL";
        // A unique name in the same folder keeps Replace and Move on one volume and avoids clashes
        // with leftovers.
        string temp = Path.Combine(Folder, "data.zip.amend." + Guid.NewGuid().ToString("N"));
        try {
            using (var response = Get(UpdateRoot + "data-" + remote + ".zip"))
            using (var stream = response.GetResponseStream())
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // ContentLength is -1 when the server sends no length, so such responses are
                // rejected.
                long length = response.ContentLength; if (length < 1 || length > MaxResourceBytes) throw new InvalidDataException("Tamanho de atualização inválido.");
                byte[] buffer = new byte[65536]; long total = 0; int percent = -1, read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    total += read; if (total > length) throw new InvalidDataException("Tamanho de atualização inválido.");
                    file.Write(buffer, 0, read);
                    // 100L avoids int overflow. For example, 183500800 of 367001600 bytes gives
                    // 50. The UI is updated only when the percentage changes, so at most 101
                    // times.
                    int value = (int)(100L * total / length);
                    if (value != percent) { percent = value; form.Invoke(new Action(delegate { status.Text = "Baixando atualização " + value + "%"; progress.Style = ProgressBarStyle.Continuous; progress.Value = value; })); }
                }
                // A stream that ends early leaves total below length and is rejected.
                if (total != length) throw new EndOfStreamException();
            }
            if (Hash(temp) != remote) throw new InvalidDataException("A verificação da atualização falhou.");
            // After either Replace or Move the temp file no longer exists, so the finally block
            // deletes it only on failure.
            if (File.Exists(Resources)) File.Replace(temp, Resources, null); else File.Move(temp, Resources);
            return "ATUALIZADO " + remote;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static HttpWebResponse Get(string url) {
        // Redirects are disabled and both timeouts are set in milliseconds.
        var web = (HttpWebRequest)WebRequest.Create(url); web.AllowAutoRedirect = false; web.Timeout = 5000; web.ReadWriteTimeout = 10000;
        web.UserAgent = "PriroVo860-Atualizador";
        web.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        var response = (HttpWebResponse)web.GetResponse();
        // Any status other than 200, such as an unfollowed redirect, is disposed and rejected.
        if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new WebException("Resposta inválida do site de atualização."); }
        return response;
    }
    /// <summary>
    /// Returns lowercase hex without dashes, the same form as the normalized remote value.
    /// </summary>
    private static string Hash(string file) { using (SHA256 sha = SHA256.Create())
    using (FileStream source = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant(); }
}
