namespace SwyftBrowser.Models
{
    // InProgress comes first: items are listed before their state is known.
    public enum DownloadState
    {
        InProgress,
        Completed,
        Interrupted,
    }

    // A row in the downloads panel; its name, path and progress change after it is listed.
    public sealed class DownloadItem : ObservableModel
    {
        private string _fileName = "";
        private string _fullPath = "";
        private string _uri = "";
        private long _totalBytes;
        private long _bytesReceived;
        private DownloadState _state;

        public string FileName { get => _fileName; set => Set(ref _fileName, value); }
        public string FullPath { get => _fullPath; set => Set(ref _fullPath, value); }
        public string Uri { get => _uri; set => Set(ref _uri, value); }
        public long TotalBytes { get => _totalBytes; set => Set(ref _totalBytes, value); }
        public long BytesReceived { get => _bytesReceived; set => Set(ref _bytesReceived, value); }
        public DownloadState State { get => _state; set => Set(ref _state, value); }
    }
}
