using UnityEngine;

/// <summary>
/// Marks an on-map engagement preview object; BoardSceneController destroys that object when the
/// player commits.
/// </summary>
public class EngagementPreview : MonoBehaviour
{
}
