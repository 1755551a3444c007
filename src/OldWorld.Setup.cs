/*
 * Installs a game into a chosen folder using a manifest embedded in the assembly. The manifest
 * lists gzip blocks, each named by its SHA-256, and the files cut in order from their joined
 * decompressed bytes. Setup.Run claims the folder with a marker file and holds an exclusive lock
 * file. It downloads and verifies any missing block into a cache folder, extracts and verifies
 * each file, writes a completion flag, clears the cache and places a desktop shortcut. Progress
 * goes to a callback as text plus a percentage, and Banner and Meter are the drawing controls for
 * a window that shows it.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Drawing; using System.Drawing.Drawing2D; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Threading; using System.Windows.Forms; using System.Web.Script.Serialization;

/// <summary>
/// The manifest. The decompressed bytes of the blocks, taken in array order, form one stream, and
/// the files are cut from that stream in array order.
/// </summary>
class Index { public Block[] blocks { get; set; } public Entry[] files { get; set; } }
/// <summary>
/// hash is the lowercase hex SHA-256 of the compressed block and also its file name, size is the
/// compressed length, and raw is the decompressed length.
/// </summary>
class Block { public string hash { get; set; } public int size { get; set; } public int raw { get; set; } }
class Entry { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }

sealed class Setup
{
    /// <summary>
    /// Block names are appended directly to this base, so a SETUP_ORIGIN override needs its
    /// trailing slash.
    /// </summary>
    static readonly string Origin=Environment.GetEnvironmentVariable("SETUP_ORIGIN")??"https://setup-mirror.example/kurulum/v1/";
    /// <summary>
    /// Written to the folder marker and the completion flag, and Run compares the marker text
    /// exactly against it.
    /// </summary>
    const string Marker="OLD WORLD installer v1";
    readonly string root;
    readonly string desktop;
    readonly Action<string,int> report;
    readonly CancellationToken token;
    readonly Index index;

    public Setup(string target,string shortcutFolder,Action<string,int> progress,CancellationToken cancellation)
    {
        root=Path.GetFullPath(target);
        desktop=shortcutFolder;
        report=progress;
        token=cancellation;
        using(var input=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("index.json")))
            index=new JavaScriptSerializer().Deserialize<Index>(input.ReadToEnd());
    }

    /// <summary>
    /// Checks the path and every ancestor up to the root and throws if any existing one is a
    /// reparse point, such as a symlink or junction. Parts that don't exist yet are skipped, so
    /// this can run before they are created.
    /// </summary>
    static void NoLinks(string path)
    {
        for(string current=path;current!=null;current=Path.GetDirectoryName(current))
        {
            if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Bağlantılı klasör veya dosya seçilemez: "+current);
        }
    }

    /// <summary>
    /// Produces lowercase hex with no dashes, the same form as the manifest hashes, so plain string
    /// equality can compare them.
    /// </summary>
    static string Hash(Stream input)
    {
        using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();
    }

    static bool Matches(string path,long size,string digest)
    {
        // The length check comes first, so a file of the wrong size is rejected without being
        // read.
        if(!File.Exists(path)||new FileInfo(path).Length!=size) return false;
        using(var input=File.OpenRead(path)) return Hash(input)==digest;
    }

    string Local(string name)
    {
        // Manifest names use forward slashes, and every resolved path is checked for links before
        // it is used.
        var path=Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar));
        NoLinks(path);
        return path;
    }

    Stream OpenBlock(string name)
    {
        var request=(HttpWebRequest)WebRequest.Create(Origin+name);
        // Redirects are not followed, so a 3xx response reaches the status check below and is
        // rejected like any other non-200 code.
        request.AllowAutoRedirect=false;
        request.Timeout=30000;
        request.ReadWriteTimeout=30000;
        var response=(HttpWebResponse)request.GetResponse();
        if(response.StatusCode!=HttpStatusCode.OK){response.Dispose();throw new IOException("Sunucu dosyayı göndermedi.");}
        return response.GetResponseStream();
    }

    /// <summary>
    /// Downloads into a .part file and moves it to the final name only after its size and hash
    /// match, so an interrupted download never leaves a file there that Matches would accept.
    /// </summary>
    void Fetch(Block block,string path)
    {
        string temp=path+".part";
        NoLinks(temp);
        using(var remote=OpenBlock(block.hash+".bin"))
        using(var local=File.Create(temp))
        {
            var buffer=new byte[128*1024];
            int read;
            long total=0;
            while((read=remote.Read(buffer,0,buffer.Length))>0)
            {
                token.ThrowIfCancellationRequested();
                total+=read;
                // Aborts as soon as the body grows past the manifest size. A body that is too
                // short is caught later by the length check in Matches.
                if(total>block.size) throw new InvalidDataException("Parça boyutu hatalı.");
                local.Write(buffer,0,read);
            }
        }
        if(!Matches(temp,block.size,block.hash)) throw new InvalidDataException("İndirilen parça doğrulanamadı.");
        // File.Move fails when the destination exists, so any earlier file at that name is removed
        // first.
        if(File.Exists(path)) File.Delete(path);
        File.Move(temp,path);
    }

    /// <summary>
    /// Creates or updates the desktop shortcut through the WScript.Shell COM object. If "OLD
    /// WORLD.lnk" exists and points elsewhere, it falls back to a name carrying the install
    /// folder's name, so a root of C:\Games\OW gives "OLD WORLD (OW).lnk". It throws only if that
    /// name is also taken by a shortcut with another target.
    /// </summary>
    void Shortcut()
    {
        string path=Path.Combine(desktop,"OLD WORLD.lnk");
        NoLinks(path);
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        // CreateShortcut loads an existing .lnk at the path, which is why its TargetPath can be
        // read before anything is saved.
        dynamic link=shell.CreateShortcut(path);
        string target=Local("Launcher/OldWorldLauncher.exe");
        if(File.Exists(path))
        {
            if(!string.Equals((string)link.TargetPath,target,StringComparison.OrdinalIgnoreCase))
            {
                path=Path.Combine(desktop,"OLD WORLD ("+new DirectoryInfo(root).Name+").lnk");
                NoLinks(path);
                link=shell.CreateShortcut(path);
                if(File.Exists(path) && !string.Equals((string)link.TargetPath,target,StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Masaüstünde aynı isimde başka bir kısayol var.");
            }
        }
        link.TargetPath=target;
        link.WorkingDirectory=Path.GetDirectoryName(target);
        link.IconLocation=target+",0";
        link.Save();
    }

    /// <summary>
    /// A rerun resumes from where the last one stopped. Cached blocks that still verify are kept,
    /// and once the completion flag exists, downloading and extraction are skipped entirely.
    /// </summary>
    public void Run()
    {
        NoLinks(root);
        Directory.CreateDirectory(root);
        string marker=Local(".oldworld-install");
        if(!File.Exists(marker))
        {
            // A folder without the marker must be empty, so the installer never writes into an
            // unrelated folder that already holds files.
            if(Directory.EnumerateFileSystemEntries(root).Any()) throw new IOException("Kurulum için boş bir OLD WORLD klasörü seç.");
            // CreateNew throws if the marker appears in the meantime instead of overwriting it.
            using(var output=new StreamWriter(new FileStream(marker,FileMode.CreateNew))) output.Write(Marker);
        }
        if(File.ReadAllText(marker)!=Marker) throw new IOException("Klasör bu kurulum için oluşturulmamış.");
        // FileShare.None makes a second concurrent run on the same folder fail here until this
        // block ends and releases the handle.
        using(new FileStream(Local(".setup.lock"),FileMode.OpenOrCreate,FileAccess.Write,FileShare.None))
        {
            string cache=Local(".setup-cache"), complete=Local(".setup-complete");
            if(!File.Exists(complete))
            {
                Directory.CreateDirectory(cache);
                long total=index.blocks.Sum(b=>(long)b.size);
                long done=0;
                for(int i=0;i<index.blocks.Length;i++)
                {
                    token.ThrowIfCancellationRequested();
                    var block=index.blocks[i];
                    string path=Local(".setup-cache/"+block.hash+".bin");
                    // Scales the bytes of the blocks before this one into 0–75. With 300 of 1000
                    // bytes done, 300*75/1000 gives 22 after integer division.
                    report(string.Format("Kurulum dosyaları · {0} / {1} parça",i+1,index.blocks.Length), (int)(done*75/total));
                    if(!Matches(path,block.size,block.hash)) Fetch(block,path);
                    done+=block.size;
                }
                // The completion flag is written only after extraction finishes, so a failure or
                // cancellation before then repeats extraction on the next run.
                Extract(cache);
                token.ThrowIfCancellationRequested();
                File.WriteAllText(complete,Marker);
            }
            if(!File.Exists(Local("Launcher/OldWorldLauncher.exe"))) throw new IOException("Launcher eksik. Yeni bir klasör seç.");
            if(Directory.Exists(cache))
            {
                // The cache folder itself is removed only when nothing else, such as a leftover
                // .part or current.tmp, is still in it.
                foreach(var block in index.blocks) File.Delete(Local(".setup-cache/"+block.hash+".bin"));
                if(!Directory.EnumerateFileSystemEntries(cache).Any()) Directory.Delete(cache);
            }
            Shortcut();
            report("Hazır. Masaüstündeki OLD WORLD ile oyunu açabilirsin.",100);
        }
    }

    /// <summary>
    /// blockIndex, blockRemaining and the open GZipStream carry over from one file to the next, so
    /// a file can span several blocks and one block can hold several files. Each file goes to
    /// current.tmp first and is verified there. An existing identical file is kept and the
    /// temporary file is deleted, while an existing different file stops the install.
    /// </summary>
    void Extract(string cache)
    {
        int blockIndex=0;
        int blockRemaining=0;
        GZipStream current=null;
        var buffer=new byte[128*1024];
        try
        {
            for(int f=0;f<index.files.Length;f++)
            {
                token.ThrowIfCancellationRequested();
                var entry=index.files[f];
                // Extraction progress runs from 75 up to at most 98. For file index 5 of 10 it
                // reports 75+5*24/10, which is 87.
                report("Kuruluyor · "+entry.path,75+f*24/index.files.Length);
                string path=Local(entry.path);
                string temporary=Local(".setup-cache/current.tmp");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                long remaining=entry.size;
                using(var output=File.Create(temporary))
                {
                    while(remaining>0)
                    {
                        token.ThrowIfCancellationRequested();
                        if(blockRemaining==0)
                        {
                            if(current!=null) current.Dispose();
                            var block=index.blocks[blockIndex++];
                            current=new GZipStream(File.OpenRead(Path.Combine(cache,block.hash+".bin")),CompressionMode.Decompress);
                            // The block is treated as finished once raw bytes have been taken from
                            // it, and the next read opens the following block.
                            blockRemaining=block.raw;
                        }
                        // Each read is capped by both what this file still needs and what this
                        // block still holds, so it never takes bytes that belong to the next file
                        // or the next block.
                        int read=current.Read(buffer,0,(int)Math.Min(Math.Min(remaining,blockRemaining),buffer.Length));
                        // Reaching the end of the stream before raw bytes have been read means the
                        // block is shorter than the manifest says.
                        if(read==0) throw new EndOfStreamException();
                        output.Write(buffer,0,read);
                        remaining-=read;
                        blockRemaining-=read;
                    }
                }
                if(!Matches(temporary,entry.size,entry.sha256)) throw new InvalidDataException("Dosya doğrulanamadı: "+entry.path);
                if(File.Exists(path))
                {
                    if(!Matches(path,entry.size,entry.sha256)) throw new IOException("Klasörde değiştirilmiş dosya var: "+entry.path);
                    File.Delete(temporary);
                }
                else File.Move(temporary,path);
            }
        }
        finally { if(current!=null) current.Dispose(); }
    }
}

sealed class Banner : Control
{
    readonly Bitmap scene;
    public Banner()
    {
        DoubleBuffered=true;
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("fortress.jpg"))
        using(var image=Image.FromStream(stream)) scene=new Bitmap(image);
    }
    protected override void Dispose(bool disposing)
    {
        if(disposing) scene.Dispose();
        base.Dispose(disposing);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics=e.Graphics;
        // All drawing uses a fixed 760×226 design space, which this transform stretches to the
        // control's actual size.
        graphics.ScaleTransform(Width/760f,Height/226f);
        graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
        // Takes a 373-pixel-tall, full-width band of the image starting at y=140 and fits it to
        // the whole banner.
        graphics.DrawImage(scene,new Rectangle(0,0,760,226),new Rectangle(0,140,scene.Width,373),GraphicsUnit.Pixel);
        // At angle 0 the gradient runs left to right, from mostly opaque dark to nearly clear,
        // which darkens the side where the title is drawn.
        using(var shade=new LinearGradientBrush(new Rectangle(0,0,760,226),Color.FromArgb(188,10,15,19),Color.FromArgb(5,10,15,19),0f))
            graphics.FillRectangle(shade,0,0,760,226);
        using(var serif=new Font("Georgia",43,FontStyle.Regular,GraphicsUnit.Pixel))
        using(var sans=new Font("Segoe UI",15,FontStyle.Regular,GraphicsUnit.Pixel))
        using(var accent=new SolidBrush(Color.FromArgb(224,192,137)))
        using(var text=new SolidBrush(Color.FromArgb(249,235,210)))
        using(var line=new Pen(Color.FromArgb(159,126,75)))
        {
            graphics.DrawLine(line,35,65,68,65);
            graphics.FillPolygon(accent,new Point[]{new Point(75,61),new Point(79,65),new Point(75,69),new Point(71,65)});
            graphics.DrawString("OLD WORLD",serif,text,29,75);
            graphics.DrawString("Ultima Online",sans,accent,35,137);
            graphics.DrawLine(line,0,225,760,225);
        }
    }
}
sealed class Meter : Control
{
    /// <summary>
    /// Expected to be a percentage from 0 to 100. It is a plain field, so the owner has to
    /// invalidate the control after changing it to see the change.
    /// </summary>
    public int Value;
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.FromArgb(60,59,51));
        using(var brush=new SolidBrush(Color.FromArgb(204,167,102)))
            e.Graphics.FillRectangle(brush,0,0,(Width*Value)/100,Height);
    }
}
