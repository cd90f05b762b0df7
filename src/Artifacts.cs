/*
 * Holds the list of file paths deserialized from the artifacts JSON.
 */
using System;

[Serializable]
public class Artifacts {
    public string[] paths = new string[0];
}
