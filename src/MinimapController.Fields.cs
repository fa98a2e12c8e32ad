/*
 * Declares three private, unserialized Vector3 fields of each MinimapController instance.
 */
using UnityEngine;

public partial class MinimapController
{
    private Vector3 _conquestImagePos;
    private Vector3 _flagAreaAPos;
    private Vector3 _flagAreaBPos;
}
