namespace DemoVelviVikCTL04_KT02 {
    public enum VelvivikControllerType {
        VelvivikAccessController,
        VelvivikCTL04AccessCtrl,
        VelvivikPPKOPController,
        VelvivikFireController,
        VelvivikFirePanel
    }

    public enum ModelType : byte {
        CTL04_KT05 = 1,
        CTL04_Turnstile = 2,
        CTL04_LOCK2Sides = 3,
        CTL04_LOCK2Sides_RS485 = 4,
        CTL04_Turnstile2018 = 5,
        CTL04_Turnstile_RS485 = 6,
        CTL04_2Ctrls_RS485 = 7
    }

    public delegate void OnFind(VelvivikController AController);
}
