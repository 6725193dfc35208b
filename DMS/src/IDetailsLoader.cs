using System.Collections.Generic;

namespace DMS
{
       /// <summary>
       /// A detail belonging to a document, which may also appear in other documents.
       /// </summary>
       public interface IDetail
       {
              bool Exists();
              void Delete();

              /// <summary>
              /// Überprüft, ob ein Detail sich auf ein bestimmtes Dokument (DocumentID) bezieht
              /// </summary>
              /// <param name="DocumentID">Das entweder der Pointer ist oder das Dokument-ID (Dokument) enthält</param>
              bool RelatedTo(decimal DocumentID);

              /// <summary>
              /// Gibt an, ob ein Detail in einem bestimmten Dokument (DocumentID) auftritt,
              /// das nicht sein Pointer ist
              /// </summary>
              bool Alienated(decimal InterestedDocument);

              /// <summary>
              /// Gibt wie oft dieses Detail in dem bestimmten Dokument (DocumentID) vorkommt (nur 1 wenn Pointer ist)
              /// </summary>
              /// <param name="InterestedDocument">Das entweder der Pointer ist oder das Dokument-ID (Document) enthält</param>
              int Aliens(decimal InterestedDocument);

              void Add();
              void Link(decimal DocumentID);
       }

       /// <summary>
       /// A loader owns one kind of detail for a document. Documents uses the loader as a
       /// dictionary key for that document's detail list.
       /// </summary>
       public interface IDetailsLoader
       {
              List<IDetail> Load(Document doc);
              void Save(Document doc);
              void Delete(Document doc);
              void DeleteZombies(Document doc);
              /// <summary>
              /// Reports whether this loader handles the given relation type.
              /// </summary>
              bool Handles(string RelationsArt);
              void UpdateDb(Document doc);
       }

}
