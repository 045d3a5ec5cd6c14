using System.Collections.Generic;

namespace NoodlePet
{
    /// <summary>
    /// 一個可做的動作：
    ///   1. name        — 名字。
    ///   2. instruction — 做的時候要做什麼。
    ///   3. spec        — 做到什麼程度算真的有做到。
    ///   4. seconds     — 持續多久。
    /// 其他（steps / tip）是細節。
    /// </summary>
    public class Exercise
    {
        public string id          { get; set; }
        public string name        { get; set; }
        public string instruction { get; set; }
        public string spec        { get; set; }
        public int    seconds     { get; set; }
        /// <summary>
        /// steps and tip add detail beyond the four core fields above, and either may be left
        /// unset.
        /// </summary>
        public List<string> steps { get; set; }
        public string tip         { get; set; }
    }
}
