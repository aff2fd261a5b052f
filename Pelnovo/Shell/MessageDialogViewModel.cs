/*
 * Holds the state of a modal message box. The constructor fixes the caption, the message and the
 * button set from the message level once, and every member after that is a read-only getter for
 * binding. The level also picks a style kind and then a glyph; for example, Critical gives "Error"
 * and then "✕". Each of the four generated commands passes a fixed result to the inherited Close.
 */
using CommunityToolkit.Mvvm.Input;

namespace Shell
{

    using YoYo.Toolkit.Notifies;

    /// <summary>
    /// 消息对话框的视图模型：按消息级别决定按钮组合与文字，
    /// 点击按钮后以对应结果关闭对话框。
    /// </summary>
    public sealed partial class MessageDialogViewModel : CloseableViewModel
    {
        private readonly string _message;
        private readonly string _caption;
        private readonly TMessageBox.MessageLevel _level;

        // 按钮组合 —— 由消息级别决定
        private readonly bool _showPrimary;
        /// <summary>
        /// Any button flag that the level's branch does not set stays false, so that button stays
        /// hidden.
        /// </summary>
        private readonly bool _showSecondary;
        private readonly bool _showTertiary;
        private readonly string _primaryText;
        /// <summary>
        /// Secondary and tertiary texts start empty, so a one-button dialog still binds them to
        /// strings and not to null.
        /// </summary>
        private readonly string _secondaryText = string.Empty;
        private readonly string _tertiaryText = string.Empty;


        /// <summary>
        /// 构造函数：标题为空时使用应用名。
        /// </summary>
        public MessageDialogViewModel(string caption, string message, TMessageBox.MessageLevel level)
        {
            // A null, empty or whitespace-only caption falls back to the localized "App.Name"
            // text.
            _caption = string.IsNullOrWhiteSpace(caption) ? Localization.Localize("App.Name") : caption;
            // A null message becomes an empty string, so the body binding always gets a string.
            _message = message ?? string.Empty;
            _level = level;

            // Every branch sets _showPrimary and _primaryText, so the primary button appears at
            // every level and only the secondary and tertiary buttons vary.
            switch (level)
            {
                case TMessageBox.MessageLevel.YesNo:
                // The caution variant gets the same Yes/No buttons here, and LevelKind also maps
                // it to "Question".
                case TMessageBox.MessageLevel.YesNoWithCaution:
                    _showPrimary = true;
                    _showSecondary = true;
                    _primaryText = Localization.Localize("Common.Yes");
                    _secondaryText = Localization.Localize("Common.No");
                    break;

                // This is the only level that shows all three buttons.
                case TMessageBox.MessageLevel.YesNoCancel:
                    _showPrimary = true;
                    _showSecondary = true;
                    _showTertiary = true;
                    _primaryText = Localization.Localize("Common.Yes");
                    _secondaryText = Localization.Localize("Common.No");
                    _tertiaryText = Localization.Localize("Common.Cancel");
                    break;

                // Warn, Critical and any other level land here; for example, Warn shows a single
                // button with the "Common.Ok" text.
                default: // 其余级别仅单按钮"确定"
                    _showPrimary = true;
                    _primaryText = Localization.Localize("Common.Ok");
                    break;
            }
        }

        /// <summary>标题。</summary>
        public string Caption => this._caption;

        /// <summary>消息正文。</summary>
        public string Message => this._message;

        /// <summary>
        /// 消息级别。
        /// </summary>
        public TMessageBox.MessageLevel Level => this._level;

        /// <summary>
        /// 级别类别——给样式层的语义色映射用。
        /// </summary>
        public string LevelKind => Level switch
        {
            TMessageBox.MessageLevel.Warn => "Warn",
            TMessageBox.MessageLevel.Critical => "Error",
            TMessageBox.MessageLevel.YesNo => "Question",
            TMessageBox.MessageLevel.YesNoWithCaution => "Question",
            TMessageBox.MessageLevel.YesNoCancel => "Question",
            _ => "Info",
        };

        /// <summary>级别字形（Warn→!、Error→✕、Question→?，其余→i）。</summary>
        public string LevelGlyph => LevelKind switch
        {
            "Warn" => "!",
            "Error" => "✕",
            "Question" => "?",
            _ => "i",  // Info
        };

        /// <summary>是否展示主按钮。</summary>
        public bool ShowPrimary => this._showPrimary;

        /// <summary>是否展示次按钮。</summary>
        public bool ShowSecondary => this._showSecondary;

        /// <summary>是否展示第三按钮。</summary>
        public bool ShowTertiary => this._showTertiary;

        /// <summary>主按钮文字。</summary>
        public string PrimaryText => this._primaryText;

        /// <summary>次按钮文字。</summary>
        public string SecondaryText => this._secondaryText;

        /// <summary>第三按钮文字。</summary>
        public string TertiaryText => this._tertiaryText;

        /// <summary>主按钮结果。</summary>
        private static TMessageBox.TMessageBoxResult PrimaryResult
                   => TMessageBox.TMessageBoxResult.Yes;

        /// <summary>
        /// The generator turns each method into a command property such as PrimaryCommand.
        /// PrimaryResult is Yes at every level, so the lone OK button also reports Yes.
        /// </summary>
        [RelayCommand]
        private void Primary() => Close(PrimaryResult);
        [RelayCommand]
        private void Secondary() => Close(TMessageBox.TMessageBoxResult.No);
        [RelayCommand]
        private void Tertiary() => Close(TMessageBox.TMessageBoxResult.Cancel);
        /// <summary>
        /// This reports Close, which is different from the Cancel that Tertiary returns, so a
        /// caller can tell the two apart.
        /// </summary>
        [RelayCommand]
        private void CloseDialog() => Close(TMessageBox.TMessageBoxResult.Close);

    }
}
