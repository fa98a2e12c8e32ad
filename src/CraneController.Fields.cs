/*
 * Declares one private Vector3 field in the CraneController class.
 */
using UnityEngine;

public partial class CraneController
{
	private Vector3 _sidePosition;
}
