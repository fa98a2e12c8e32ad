/*
 * Paints a UI graphic's vertices with a top and a bottom color. By default, vertices above the
 * rect's center get the top color and the rest get the bottom color. With _multipleLines, vertices
 * go in runs of four and the first two of each run get the top color, so each quad is shaded on
 * its own.
 */
using UnityEngine;

namespace UnityEngine.UI
{
	[AddComponentMenu("UI/Effects/GradientEffect", 17)]
	public class GradientEffect : BaseMeshEffect
	{
		[SerializeField]
		private Color _topColor;
		[SerializeField]
		private Color _bottomColor;
		[SerializeField]
		private bool _multipleLines = false;

		protected GradientEffect()
		{
		}

		public override void ModifyMesh(VertexHelper vh)
		{
			float centerY = graphic.rectTransform.rect.center.y;

			UIVertex vertex = new UIVertex();

			int counter = 0;
			
			for (int i = 0; i < vh.currentVertCount; i++)
			{
				vh.PopulateUIVertex(ref vertex, i);

				if (_multipleLines) {

					if (counter < 2) {
						vertex.color = _topColor;
					} else {
						vertex.color = _bottomColor;
					}

				} else {

					if (vertex.position.y > centerY)
					{
						vertex.color = _topColor;
					}
					else
					{
						vertex.color = _bottomColor;
					}

				}

				vh.SetUIVertex(vertex, i);

				counter++;

				if (counter > 3)
					counter = 0;
			}
		}
	}
}
