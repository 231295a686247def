/*
 * Undo and redo, plus string previews for each direction.
 */
using System.Collections.Generic;

namespace DomainData.Project
{
	public interface IUndoRedo
	{
		public void Undo();
		public void Redo();
		public List<string> PreviewUndo();
		public List<string> PreviewRedo();
	}
}
