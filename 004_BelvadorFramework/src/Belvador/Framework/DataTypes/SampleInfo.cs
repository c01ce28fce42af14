namespace Belvador.Framework.DataTypes
{
    /// <summary>
    /// One sample: its id (the key of every SampleSet) and its name. Two SampleInfos are equal when their ids are.
    /// </summary>
    public class SampleInfo
    {
        public SampleInfo(string id, string name, int number = 0)
        {
            Id = id;
            Name = name;
            Number = number;
        }

        public string Id { get; }
        public string Name { get; }
        /// <summary>
        /// The 1-based row of the sample in the sample sheet, or 0 when the sample was made elsewhere.
        /// </summary>
        public int Number { get; }

        public override bool Equals(object obj)
        {
            return obj is SampleInfo other && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return Id == null ? 0 : Id.GetHashCode();
        }

        public override string ToString()
        {
            return Id;
        }
    }
}
