using UnityEngine; namespace RtsPrototype { public sealed class RtsCanonicalCapitalOutskirtResourceV148 : MonoBehaviour {} }
