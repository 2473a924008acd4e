using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class App : MonoBehaviour
    {
        // State shared by the -autotest sections and their helpers in App.5.cs (passed as `ref`).
        struct dv { public Game hg; }
        struct em { public bool faOk; public string faOut; public CardDef one; }
        struct eq { public string wtOut; }
        struct es { public string gzOut; }
        struct ew { public string ddOut; }
        struct ey { public string swOut; }
        struct ez { public string sdOut; }
        struct fc { public string osOut; }
        struct fk { public List<StoryChapter> chs; public string tuOut; }
        struct fm { public Game hg; public Player me; }
        struct fv { public StringBuilder log; public bool ok; }
        struct fw { public string outTxt; }
        struct fy { public Game hg; public Player me; }
        struct ga { public string outTxt; }
        struct gd { public Game hg; public Player me; }
        struct ge { public string outTxt; }
        struct gf { public Game hg; }
        struct gh { public Game pg; }
        struct gk { public int no; }
    }
}
