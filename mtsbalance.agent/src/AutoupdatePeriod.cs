/*
 * Holds one selectable auto-update interval: a Number used as its lookup key, its length in
 * Minutes, and a Name that ToString returns for display.
 */
namespace braravex.w7p.mtsbalance
{
    public class AutoupdatePeriod
    {
        public int Number { get; set; }

        public int Minutes { get; set; }

        public string Name { get; set; }

        public AutoupdatePeriod(int number, int minutes, string name)
        {
            Number = number;
            Minutes = minutes;
            Name = name;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
