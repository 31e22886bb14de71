namespace RennoBex.Core.Diff
{
    /// <summary>
    /// 行テキスト内の行の位置とキーフィールドの情報。
    /// </summary>
    internal struct RowRef
    {
        /// <summary>
        /// 行テキストの開始位置。
        /// </summary>
        public int Start;
        /// <summary>
        /// 行テキストの長さ。
        /// </summary>
        public int Length;
        /// <summary>
        /// キーフィールドの先頭位置。
        /// </summary>
        public int KeyStart;
        /// <summary>
        /// キーフィールドの長さ。
        /// </summary>
        public int KeyLength;
        /// <summary>
        /// キーフィールドがクオートされているかどうか。
        /// </summary>
        public bool KeyQuoted;

        /// <summary>
        /// キーフィールドのハッシュ値。
        /// </summary>
        public ulong KeyHash;
    }
}
