// Stand-in for Unity's Post Processing Stack v1 profile asset (UnityEngine.PostProcessing); nothing is drawn.
namespace UnityEngine.PostProcessing
{
  public class PostProcessingProfile : ScriptableObject
  {
  }
}
