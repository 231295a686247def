using System;
using System.Collections.Generic;
using System.IO;
using DomainData.Project;

namespace Infrastructure.Persistance
{
    /// <summary>
    /// Stack of undo items kept as one file each in a private directory, so only the file paths
    /// stay in memory. All list and file access goes through one lock.
    /// </summary>
    public class DiskBackedUndoStack : IDisposable
    {
        private readonly string _directory;
        private readonly int _capacity;
        private int _fileCounter;
        private bool _disposed;
        private readonly bool _ownsDirectory;
        private readonly List<string> _fileList = new();
        private readonly object _lock = new object();

        public DiskBackedUndoStack(int capacity, string? directory = null)
        {
            _capacity = capacity;
            // Without a directory, each instance gets its own new folder under the temp path,
            // which Dispose deletes with everything in it.
            _ownsDirectory = directory == null;
            _directory = directory ?? Path.Combine(Path.GetTempPath(), $"UndoStack_{Guid.NewGuid()}");
            Directory.CreateDirectory(_directory);
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _fileList.Count;
                }
            }
        }        public void Push(UndoItem item)
        {
            lock (_lock)
            {
                var bytes = MockSerializer.ToBytes(item);
                // The counter only goes up, so a name is never reused within one instance, even
                // after Pop or Clear.
                var filePath = Path.Combine(_directory, $"undo_{_fileCounter++}.bin");
                File.WriteAllBytes(filePath, bytes);
                _fileList.Add(filePath);

                // Once past capacity the oldest file is dropped. With capacity 3, a fourth push
                // deletes undo_0.bin and keeps undo_1 to undo_3. A capacity of zero or less
                // removes every item right after it is written.
                while (_fileList.Count > _capacity)
                {
                    var oldestFile = _fileList[0];
                    _fileList.RemoveAt(0);
                    if (File.Exists(oldestFile))
                    {
                        File.Delete(oldestFile);
                    }
                }
            }
        }        public UndoItem Pop()
        {
            lock (_lock)
            {
                if (_fileList.Count == 0) throw new InvalidOperationException("Stack is empty.");

                // The newest item is last in the list, so this is the top of the stack.
                var filePath = _fileList[^1];
                _fileList.RemoveAt(_fileList.Count - 1);

                // The path is removed from the list before the read. If the read fails, the entry
                // is gone but its file stays on disk until Dispose deletes a directory it created.
                var bytes = File.ReadAllBytes(filePath);
                File.Delete(filePath);
                return MockSerializer.ToObject<UndoItem>(bytes);
            }
        }        public void Clear()
        {
            lock (_lock)
            {
                foreach (var file in _fileList)
                {
                    if (File.Exists(file)) File.Delete(file);
                }
                _fileList.Clear();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Files are removed one by one first, so a shared directory passed in by the caller
            // loses only this stack's files; only a directory this stack created is deleted.
            Clear();
            try
            {
                if (_ownsDirectory && Directory.Exists(_directory))
                {
                    Directory.Delete(_directory, recursive: true);
                }
            }
            catch
            {
                // Ignore errors on disposal
            }
        }
    }
}
