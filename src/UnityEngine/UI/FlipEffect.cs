/*
 * Mirrors a UI graphic's vertices horizontally, vertically or both about the center of its rect.
 * Positions are relative to the pivot, so each axis is shifted to the center, negated and shifted
 * back: with width 100 and pivot x 0, x 0 goes to -50, then 50, then 100.
 */
using UnityEngine;

namespace UnityEngine.UI
{
	[AddComponentMenu("UI/Effects/FlipEffect", 17)]
	public class FlipEffect : BaseMeshEffect
	{
		[SerializeField]
		private bool _horizontal = false;

		[SerializeField]
		private bool _vertical = false;

		protected FlipEffect()
		{
		}

		public override void ModifyMesh(VertexHelper vh)
		{
			float leftCenterOffset = graphic.rectTransform.rect.width*(graphic.rectTransform.pivot.x - 0.5f);
			float topCenterOffset = graphic.rectTransform.rect.height*(graphic.rectTransform.pivot.y - 0.5f);

			UIVertex vertex = new UIVertex();
			for (int i = 0; i < vh.currentVertCount; i++)
			{
				vh.PopulateUIVertex(ref vertex, i);

				Vector3 position = vertex.position;

				if (_horizontal)
				{
					position.x += leftCenterOffset;
					position.x = -position.x;
					position.x -= leftCenterOffset;
				}

				if (_vertical)
				{
					position.y += topCenterOffset;
					position.y = -position.y;
					position.y -= topCenterOffset;
				}

				vertex.position = position;

				vh.SetUIVertex(vertex, i);
			}
		}
	}
}
