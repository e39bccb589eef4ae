/*
 * A modifier key and a main key that together trigger one quiver slot's shortcut.
 */
using UnityEngine;

namespace BowsBeforeHoes.QuiverDisplay
{
	public class Quivershortcut
	{
		public KeyCode modifier;
		public KeyCode key;

		public Quivershortcut(KeyCode modifier, KeyCode key)
		{
			this.modifier = modifier;
			this.key = key;
		}
	}
}
