namespace NoodlePet {
    // 桌寵狀態。
    public enum Phase { Idle, Intro, Nudge, Stretch, Water, Say }
}
