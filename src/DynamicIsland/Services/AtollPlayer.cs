/*
 * Plays either one radio stream or a queue of local audio files through a single Windows
 * MediaPlayer. Every Play call first runs Close, which disposes the old player and each item's
 * MediaSource. It then builds items carrying a title, and Start creates a new auto-playing player.
 * For file queues, TagAsync later fills in the real tags of each item when it becomes current.
 * Errors from the player or the list are logged and raised through Failed.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace DynamicIsland.Services;

public sealed class AtollPlayer
{
    /// <summary>
    /// Set by Start and PlayFiles and cleared together by Close; _list stays null for radio, so
    /// Close falls back to the player's Source.
    /// </summary>
    MediaPlayer? _player;
    MediaPlaybackList? _list;
    public event Action? Failed;

    public bool Radio
    {
        get; private set;
    }
    public bool Open => _player != null;
    /// <summary>
    /// Opening and Buffering count as playing, so a stream that is still loading reads as active.
    /// </summary>
    public bool Playing => _player?.PlaybackSession.PlaybackState is
        MediaPlaybackState.Playing or MediaPlaybackState.Buffering or MediaPlaybackState.Opening;

    public void PlayRadio(RadioDirectory.Station station)
    {
        // Close resets Radio to false, so the flag is set only after it.
        Close();
        Radio = true;
        Start(Item(new Uri(station.Url), station.Name));
    }

    // The whole list is queued and the chosen file is started; each item
    // gets its tags once it becomes current.
    public void PlayFiles(IReadOnlyList<string> files, int index)
    {
        Close();
        var list = new MediaPlaybackList();
        foreach (var f in files)
            list.Items.Add(Item(new Uri(f), Path.GetFileNameWithoutExtension(f)));
        // index must be a valid position in files, or the indexer throws after the previous
        // playback is already closed.
        list.StartingItem = list.Items[index];
        list.CurrentItemChanged += (sender, e) =>
        {
            var item = e.NewItem;
            // Items were added in the same order as files, so the item's index finds its path;
            // IndexOf gives -1 for an unknown item, which is skipped. The task is discarded
            // because TagAsync catches its own errors.
            if (item != null && sender.Items.IndexOf(item) is var i && i >= 0)
                _ = TagAsync(item, files[i]);
        };
        list.ItemFailed += (_, e) => Fail(e.Error.ErrorCode.ToString());
        _list = list;
        Start(list);
    }

    // A radio stream cannot be rewound.
    public bool Seek(TimeSpan to)
    {
        // Returns false when nothing is open, when playing radio, or when the session reports it
        // cannot seek.
        if (Radio || _player?.PlaybackSession is not { CanSeek: true } s)
            return false;
        s.Position = to;
        return true;
    }
    public TimeSpan Position => _player?.PlaybackSession.Position ?? TimeSpan.Zero;
    public void Pause() => _player?.Pause();

    public void Close()
    {
        var player = _player;
        // Items are captured before the fields are cleared; for radio the source is the single
        // item built by PlayRadio, otherwise the list is empty.
        var items = _list?.Items.ToList()
                 ?? (player?.Source as MediaPlaybackItem is { } single
                     ? [single] : new List<MediaPlaybackItem>());
        _player = null;
        _list = null;
        Radio = false;
        if (player == null)
            return;
        // The source is detached before the player is disposed, and each item's MediaSource is
        // disposed after it.
        player.Source = null;
        player.Dispose();
        foreach (var i in items)
            i.Source.Dispose();
    }

    static MediaPlaybackItem Item(Uri uri, string title)
    {
        // The title set here is the file name or station name; for files, TagAsync may replace it
        // later.
        var item = new MediaPlaybackItem(MediaSource.CreateFromUri(uri));
        var p = item.GetDisplayProperties();
        p.Type = MediaPlaybackType.Music;
        p.MusicProperties.Title = title;
        item.ApplyDisplayProperties(p);
        return item;
    }

    void Start(IMediaPlaybackSource source)
    {
        var player = new MediaPlayer
        {
            AutoPlay = true,
            AudioCategory = MediaPlayerAudioCategory.Media,
        };
        // Subscribed before Source is assigned, so a failure while opening still reaches Fail.
        player.MediaFailed += (_, e) => Fail(e.Error.ToString());
        _player = player;
        // With AutoPlay on, assigning the source starts playback.
        player.Source = source;
    }

    void Fail(string why)
    {
        Log.Write("player: " + why);
        Failed?.Invoke();
    }

    static async Task TagAsync(MediaPlaybackItem item, string path)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            var music = await file.Properties.GetMusicPropertiesAsync();
            var p = item.GetDisplayProperties();
            // An empty tag title keeps the file-name title, while artist and album are copied as
            // they are.
            if (music.Title.Length > 0) p.MusicProperties.Title = music.Title;
            p.MusicProperties.Artist = music.Artist;
            p.MusicProperties.AlbumTitle = music.Album;
            var thumb = await file.GetThumbnailAsync(ThumbnailMode.MusicView, 400);
            // Only a thumbnail of image type is kept; any other is disposed.
            if (thumb?.Type == Windows.Storage.FileProperties.ThumbnailType.Image)
                p.Thumbnail = RandomAccessStreamReference.CreateFromStream(thumb);
            else thumb?.Dispose();
            item.ApplyDisplayProperties(p);
        }
        catch (Exception e)
        {
            // Only the exception type is logged, and the item keeps the display properties it
            // already had.
            Log.Write("player: tags: " + e.GetType().Name);
        }
    }
}
