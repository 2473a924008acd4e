using UnityEngine;

namespace EvlaRix
{
    public partial class CardCreator : MonoBehaviour
    {
    }
}
