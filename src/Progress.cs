/*
 * Upload state, serialized to JSON and posted to the SetProgress endpoint.
 */
using System;

[Serializable]
public class Progress {
    public float progress = 0.0f;
    public string status = null;
    public bool success = false;
}
