using braravex.w7p.mtsbalance.classes.beeline;
using braravex.w7p.mtsbalance.classes.megafon;
using braravex.w7p.mtsbalance.classes.mts;

namespace braravex.w7p.mtsbalance.classes.common
{
    /// <summary>
    /// Updates its numbers one after another, each through its operator's updater: the next
    /// number starts when the previous one's result arrives. Every result is passed on, the last
    /// one with IsLast set.
    /// </summary>
    public class UniversalUpdater
    {
        private BalanceInfo[] balanceInfos;
        private bool usePDA;
        private int current;

        public event WebStepsResult OnUpdateComplete;

        public UniversalUpdater(BalanceInfo[] balanceInfos, bool usePDA)
        {
            this.balanceInfos = balanceInfos;
            this.usePDA = usePDA;
        }

        public void StartUpdating()
        {
            current = 0;
            UpdateCurrent();
        }

        private void UpdateCurrent()
        {
            var bi = balanceInfos[current];
            WebSteps steps;
            switch (bi.Operator)
            {
                case 0://мтс
                    steps = usePDA ? (WebSteps)new IHelperUpdaterPDA(StepsComplete, bi) : new IHelperUpdater(StepsComplete, bi);
                    break;
                case 1://мегафон
                    steps = new ServiceGuideUpdater(StepsComplete, bi);
                    break;
                default://билайн
                    steps = new PersonalCabUpdater(StepsComplete, bi);
                    break;
            }
            steps.ExecuteSteps();
        }

        private void StepsComplete(WebStepsResultArgs result)
        {
            current++;
            result.IsLast = current == balanceInfos.Length;
            if (OnUpdateComplete != null)
                OnUpdateComplete(result);
            if (!result.IsLast)
                UpdateCurrent();
        }
    }
}
