// Stand-in for AutoCAD's API (Autodesk.AutoCAD.ApplicationServices): the open documents.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>The open documents and the active one.</summary>
public class DocumentCollection : IEnumerable
{
    private readonly List<Document> _documents = new();

    internal DocumentCollection() { }

    public Document? MdiActiveDocument { get; private set; }

    public int Count => _documents.Count;

    public event EventHandler<DocumentCollectionEventArgs>? DocumentCreated;
    public event EventHandler<DocumentCollectionEventArgs>? DocumentActivated;
    public event EventHandler<DocumentCollectionEventArgs>? DocumentToBeDestroyed;

    /// <summary>The document whose database this is, or null.</summary>
    public Document? GetDocument(Database db) => _documents.FirstOrDefault(d => d.Database == db);

    public IEnumerator GetEnumerator() => _documents.GetEnumerator();

    internal void Add(Document doc)
    {
        _documents.Add(doc);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        Activate(doc);
    }

    internal void Close(Document doc)
    {
        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
        _documents.Remove(doc);
        doc.IsDisposed = true;
        if (MdiActiveDocument == doc) Activate(_documents.LastOrDefault());
    }

    /// <summary>Makes the document (none: null) the active one, its drawing the working one, and says so.</summary>
    private void Activate(Document? doc)
    {
        MdiActiveDocument = doc;
        HostApplicationServices.WorkingDatabase = doc?.Database;
        if (doc is not null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
    }
}

public class DocumentCollectionEventArgs : EventArgs
{
    public DocumentCollectionEventArgs(Document document) => Document = document;

    public Document Document { get; }
}
