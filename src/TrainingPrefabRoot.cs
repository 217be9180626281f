/*
 * Empty MonoBehaviour with no fields or methods, usable as a marker component.
 */
using UnityEngine;

public class TrainingPrefabRoot : MonoBehaviour
{
    
}
