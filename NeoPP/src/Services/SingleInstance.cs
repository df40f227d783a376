namespace NeoPP.Services;

/// <summary>
/// Erzwingt nur eine laufende Instanz pro Benutzer.
///
/// Wer eine Datei doppelklickt (oder das Kontextmenü wählt), öffnet sie im
/// vorhandenen Fenster statt ein zweites Programm zu starten. Dazu reicht ein
/// einzelner Mutex im „Local"-Namensraum: schlägt sein Erwerb fehl, läuft ein
/// Neo++ – dann werden die Dateien über eine Named Pipe übergeben, und der
/// Start bricht ab.
/// </summary>
public static class SingleInstance
{
    /// <summary>Name von Pipe und Mutex, je Benutzer eigen.</summary>
    private static string PipeName
        => "NeoPP-" + Environment.UserName;

    /// <summary>
    /// Kept in a static field so the mutex handle stays open for the whole process lifetime.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>
    /// Meldet die Dateien an eine Instanz durch, falls bereits eine läuft.
    /// </summary>
    /// <returns>true, wenn dieser Prozess weitermachen soll (keine Instanz lief).</returns>
    public static bool TryStart(IReadOnlyList<string> files)
    {
        // The mutex is requested already owned. owned == false means another process of this user
        // holds the name.
        _mutex = new Mutex(true, "Local\\" + PipeName, out bool owned);
        if (owned) { return true; }

        // Eine Instanz läuft schon – Dateien übergeben und aussteigen.
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(
                ".", PipeName, System.IO.Pipes.PipeDirection.Out);
            // Waits at most 3 seconds. A TimeoutException then lets this process start on its own.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe, System.Text.Encoding.UTF8);
            foreach (var file in files)
            {
                // Full paths are sent because the receiving process has its own working directory.
                // One path per line, matching the split in Listen.
                writer.WriteLine(Path.GetFullPath(file));
            }
            return false;
        }
        catch (Exception error) when (error is IOException or TimeoutException)
        {
            // Die andere Instanz antwortet nicht mehr (etwa nach einem Absturz) –
            // dann startet diese hier einfach selbst.
            return true;
        }
    }

    /// <summary>Hört in einem Hintergrund-Thread auf Dateien aus Folgestarts.</summary>
    public static void Listen(Action<IReadOnlyList<string>> onFiles)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new System.IO.Pipes.NamedPipeServerStream(
                        PipeName, System.IO.Pipes.PipeDirection.In, 1);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8);
                    // ReadToEnd returns only after the client closes its end. TrimEntries strips
                    // the '\r' that WriteLine adds on Windows, and empty lines are dropped.
                    var files = reader.ReadToEnd()
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // onFiles runs on this background thread, not the UI thread. The list can be
                    // empty when the later start had no files.
                    onFiles(files);
                }
                catch
                {
                    // Pause so a repeatedly failing pipe does not spin the thread.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "NeoPP-Instanz" }.Start();
    }

    public static void Release()
    {
        // ReleaseMutex throws when the calling thread does not own the mutex; that is ignored.
        try { _mutex?.ReleaseMutex(); } catch { }
        _mutex = null;
    }
}
