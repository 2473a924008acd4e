using UnityEngine;

namespace EvlaRix
{
    /// アプリ本体：フロー全体を束ねるコントローラ
    public partial class App : MonoBehaviour
    {
    }
}
