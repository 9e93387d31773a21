using Godot;

namespace TorvaRia.Client.UI
{
	// Row/list scrollers pass touches to their buttons on a phone, with
	// button heights raised to the finger guideline. No effect elsewhere.
	public static class TouchScroll
	{
		public const float CompactSide = 40.0f;   // UI_DESIGN.md

		public static void Pass(Control control)
		{
			if (control == null || !PostLoginScreen.IsMobileLayout)
			{
				return;
			}
			// Pass lets the scroller behind also get the touch, so drags starting on a button
			// still scroll.
			control.MouseFilter = Control.MouseFilterEnum.Pass;
		}

		public static void FingerSize(Control control, float minimumWidth = 0.0f,
			float height = 44.0f)
		{
			if (control == null || !PostLoginScreen.IsMobileLayout)
			{
				return;
			}
			// Sizes only grow; a larger existing minimum is kept.
			var size = control.CustomMinimumSize;
			control.CustomMinimumSize = new Vector2(Mathf.Max(size.X, minimumWidth),
				Mathf.Max(size.Y, height));
		}
	}
}
