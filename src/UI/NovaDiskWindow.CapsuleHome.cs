/*
 * Paints the capsule-style home screen of the disk window with GDI+. It draws a hero row with a
 * usage orb card and two action cards, a four-card category grid, a footer line and a centered
 * toast. Each method lays out fixed pixel offsets and writes the resulting rectangles into form
 * fields (orb card, scan button, action buttons, bento cards, tree link), so those fields only
 * hold current areas after a paint has run. Hover styling is chosen by comparing
 * `_hoveredCapsuleElement` with string keys such as "START_SCAN" or "BENTO_AI". Which texts and
 * colors appear depends on `_isScanning`, `_hasScanned`, `_hasCleanedCapsule` and `_driveUsedPct`.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI
{
    public partial class NovaDiskWindow : Form
    {
        /// <summary>
        /// Draws one drive entry as a capsule row. The active state takes precedence over hover: an
        /// active row gets a blue diagonal gradient fill with a translucent white outline, and a
        /// hovered row gets only a faint white fill. A row that is neither has no background, so
        /// only the icon and text are painted.
        /// </summary>
        private void DrawDrivePillItem(Graphics g, Rectangle bounds, string name, string freeTxt, bool isActive, bool isHovered)
        {
            // 激活项使用亮蓝发光渐变胶囊，悬浮使用柔和浅灰色胶囊
            if (isActive)
            {
                using var blueCapsulePath = ZenithGlassCapsuleRenderer.CreateCapsulePath(bounds);
                using var blueDrivePillBrush = new LinearGradientBrush(bounds, Color.FromArgb(200, 10, 132, 255), Color.FromArgb(220, 0, 95, 205), LinearGradientMode.ForwardDiagonal);
                g.FillPath(blueDrivePillBrush, blueCapsulePath);
                using var bluePen = new Pen(Color.FromArgb(140, 255, 255, 255), 1.2f);
                g.DrawPath(bluePen, blueCapsulePath);
            }
            else if (isHovered)
            {
                using var hoverCapsulePath = ZenithGlassCapsuleRenderer.CreateCapsulePath(bounds);
                using var hoverDrivePillBrush = new SolidBrush(Color.FromArgb(40, 255, 255, 255));
                g.FillPath(hoverDrivePillBrush, hoverCapsulePath);
            }

            // The name and the free-space text share one font, which is bold only for the active
            // row.
            using var txtFont = ZenithFontManager.Create(7.5f, isActive ? FontStyle.Bold : FontStyle.Regular);
            using var nameBrush = new SolidBrush(isActive ? Color.White : ZenithGlassCapsuleRenderer.TextSecondary);
            using var freeBrush = new SolidBrush(isActive ? Color.FromArgb(210, 235, 255) : Color.FromArgb(130, 150, 180));

            // The drive glyph is an 11x11 rounded square placed 9 px right and 8 px down from the
            // row corner. A horizontal stroke runs across it 7 px from its top, inset 2 px on each
            // side.
            int drivePillIconX = bounds.X + 9;
            int drivePillIconY = bounds.Y + 8;
            using var driveIconPen = new Pen(isActive ? Color.White : ZenithGlassCapsuleRenderer.TextMuted, 1.2f);
            using var driveIconRoundPath = ZenithGlassCapsuleRenderer.CreateRoundedPath(new Rectangle(drivePillIconX, drivePillIconY, 11, 11), 2);
            g.DrawPath(driveIconPen, driveIconRoundPath);
            g.DrawLine(driveIconPen, drivePillIconX + 2, drivePillIconY + 7, drivePillIconX + 9, drivePillIconY + 7);

            // The name starts at x+24, which clears the glyph because the glyph ends at x+20.
            g.DrawString(name, txtFont, nameBrush, bounds.X + 24, bounds.Y + 7);

            using var freeTxtFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            // The free-space text is right-aligned in a 60 px box that ends 6 px before the row's
            // right edge and is centered over the full row height. For example, with bounds.Right
            // = 200 the box spans x 134 to 194.
            g.DrawString(freeTxt, txtFont, freeBrush, new RectangleF(bounds.Right - 66, bounds.Y, 60, bounds.Height), freeTxtFormat);
        }

        // ── 【超质感玻璃胶囊首屏英雄：1:1 复刻 A 设计稿 01 全盘概览】 ──
        private void DrawCapsuleHeroSection(Graphics g, double safeCleanGB, double relocateGB, double tempCacheGB, double installerGB, double logsGB, double wechatGB, double downloadsGB, double appsGB)
        {
            // The hero sits at y 74 and is 348 px tall. The left card starts at x 28 and is 340 px
            // wide, so it ends at x 368, and the right cards are laid out after it.
            int heroY = 74;
            int heroHeight = 348;
            int leftCardWidth = 340;

            // 1. 【左侧大玻璃卡片】
            _capsuleOrbCardRect = new Rectangle(28, heroY, leftCardWidth, heroHeight);
            // The card rectangle is stored before drawing so that the layout below can be measured
            // from it.
            ZenithGlassCapsuleRenderer.DrawGlassCapsule(g, _capsuleOrbCardRect, null, hovered: _hoveredCapsuleElement == "ORB_CARD");

            // The comparison is strict, so exactly 80.0 % still counts as healthy.
            bool isUltraTight = _driveUsedPct > 80;
            // The dot color checks only `_hasScanned`, while the status text on the next line
            // checks `_isScanning` first. During a first scan the text therefore reads "scanning"
            // while the dot stays amber.
            Color disk1StatusColor = !_hasScanned ? ZenithGlassCapsuleRenderer.Amber : (isUltraTight ? ZenithGlassCapsuleRenderer.Rose : ZenithGlassCapsuleRenderer.Emerald);
            string disk1StatusText = _isScanning ? "正在智能体检中..." : (!_hasScanned ? "系统空间待体检" : (isUltraTight ? "空间严重告急" : "空间健康充裕"));

            using (SolidBrush statusDotBrush = new SolidBrush(disk1StatusColor))
            {
                g.FillEllipse(statusDotBrush, _capsuleOrbCardRect.X + 20, _capsuleOrbCardRect.Y + 18, 10, 10);
            }

            using (Font statusBadgeFont = ZenithFontManager.Create(8.0f, FontStyle.Bold))
            using (SolidBrush statusTextBrush = new SolidBrush(disk1StatusColor))
            {
                g.DrawString(disk1StatusText, statusBadgeFont, statusTextBrush, _capsuleOrbCardRect.X + 36, _capsuleOrbCardRect.Y + 16);
            }

            using (Font totalFont = ZenithFontManager.Create(7.5f))
            using (SolidBrush totalBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextMuted))
            using (StringFormat totalFormat = new StringFormat { Alignment = StringAlignment.Far })
            {
                // The total capacity is right-aligned in a 100 px box that ends 20 px inside the
                // card's right edge.
                g.DrawString($"总容量 {_driveTotalGB:0.0} GB", totalFont, totalBrush, new Rectangle(_capsuleOrbCardRect.Right - 120, _capsuleOrbCardRect.Y + 16, 100, 16), totalFormat);
            }

            // 2. 【水位发光液态球：复刻设计稿 01】
            int orbDiameter = 175;
            // The orb is centered horizontally using integer division: (340 − 175) / 2 = 82, so
            // with the card at x 28 the orb starts at x 110. It sits 44 px below the card top.
            _capsuleOrbRect = new Rectangle(_capsuleOrbCardRect.X + (_capsuleOrbCardRect.Width - orbDiameter) / 2, _capsuleOrbCardRect.Y + 44, orbDiameter, orbDiameter);
            Color orbGlowColor = !_hasScanned ? ZenithGlassCapsuleRenderer.Amber : (isUltraTight ? ZenithGlassCapsuleRenderer.Rose : ZenithGlassCapsuleRenderer.Sky);

            string orbCenterMain = _isScanning ? "扫描中" : (!_hasScanned ? "待体检" : $"{_driveUsedPct:0.0}%");
            string orbCenterSub = _isScanning ? "深度分析" : (!_hasScanned ? "点击下方体检" : $"余 {_driveFreeGB:0.0} GB");

            // The fill level is a 0–1 fraction. Before any scan it is fixed at 0.35. Otherwise it
            // is the used percentage divided by 100, so 72.5 % becomes 0.725. `_capsuleWavePhase`
            // is passed in so the liquid surface can shift between frames.
            ZenithGlassCapsuleRenderer.DrawLiquidGlassOrb(g, _capsuleOrbRect, !_hasScanned ? 0.35 : (_driveUsedPct / 100d), orbCenterMain, orbCenterSub, orbGlowColor, _capsuleWavePhase, _currentSourceDrive + " 盘已用");

            // 3. 【对标设计稿 01 的绿色图标梦幻扫描引导】
            if (!_hasScanned && !_isScanning)
            {
                // 在液态球下方渲染过渡引导胶囊
                _btnStartInitialScanRect = new Rectangle(_capsuleOrbCardRect.X + 20, _capsuleOrbCardRect.Bottom - 76, _capsuleOrbCardRect.Width - 40, 48);
                // The button is inset 20 px on each side and is 48 px tall. Its bottom is 28 px
                // above the card bottom, which places it below the orb, whose bottom is at card
                // top + 219.
                ZenithGlassCapsuleRenderer.DrawPillButton(g, _btnStartInitialScanRect, "开始扫描", ZenithGlassCapsuleRenderer.Emerald, hover: _hoveredCapsuleElement == "START_SCAN", fontSize: 9f);
            }
            else if (_isScanning)
            {
                // The field is cleared to an empty rectangle whenever the scan button is not
                // drawn. This stops a previously stored button area from lingering in the field.
                _btnStartInitialScanRect = Rectangle.Empty;

                using (Font loadingFont = ZenithFontManager.Create(8.0f))
                using (SolidBrush loadingBrush = new SolidBrush(ZenithGlassCapsuleRenderer.Sky))
                using (StringFormat loadingFormat = new StringFormat { Alignment = StringAlignment.Center })
                {
                    g.DrawString("正在扫描，通常十几秒…", loadingFont, loadingBrush, new Rectangle(_capsuleOrbCardRect.X, _capsuleOrbCardRect.Bottom - 60, _capsuleOrbCardRect.Width, 24), loadingFormat);
                }
            }
            else
            {
                _btnStartInitialScanRect = Rectangle.Empty;

                // 扫描完成后，在左卡下方渲染超大诊断文字真相卡
                _capsuleDiagRect = new Rectangle(_capsuleOrbCardRect.X + 16, _capsuleOrbCardRect.Bottom - 94, _capsuleOrbCardRect.Width - 32, 78);
                // The conclusion panel is inset 16 px, is 78 px tall and ends 16 px above the card
                // bottom. It has a translucent amber fill with a stronger amber outline and 16 px
                // corner radius.
                using (GraphicsPath diagPath = ZenithGlassCapsuleRenderer.CreateRoundedPath(_capsuleDiagRect, 16))
                using (SolidBrush diagSolidBrush = new SolidBrush(Color.FromArgb(40, 251, 191, 36)))
                {
                    g.FillPath(diagSolidBrush, diagPath);
                    using (Pen diagPen = new Pen(Color.FromArgb(90, 251, 191, 36), 1.0f))
                    {
                        g.DrawPath(diagPen, diagPath);
                    }
                }

                using (Font diagTitleFont = ZenithFontManager.Create(8.5f, FontStyle.Bold))
                using (SolidBrush amberBrush = new SolidBrush(ZenithGlassCapsuleRenderer.Amber))
                using (StringFormat midStrFormat = new StringFormat { Alignment = StringAlignment.Center })
                {
                    g.DrawString("扫描结论", diagTitleFont, amberBrush, new Rectangle(_capsuleDiagRect.X, _capsuleDiagRect.Y + 10, _capsuleDiagRect.Width, 16), midStrFormat);
                }

                using (Font diagSubFont = ZenithFontManager.Create(7.5f))
                using (SolidBrush diagMsgBrush = new SolidBrush(Color.FromArgb(235, 240, 250)))
                using (StringFormat midStrFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // The headline figure adds the cleanable and relocatable amounts, for example
                    // 3.2 + 12.5 shown as "15.7 GB".
                    double safeGBSum = safeCleanGB + relocateGB;
                    string diagnosisMsg = $"发现可立即释放 {safeGBSum:0.0} GB 空间！\n只需点击右侧两个发光胶囊即可恢复健康蓝盘。";
                    g.DrawString(diagnosisMsg, diagSubFont, diagMsgBrush, new Rectangle(_capsuleDiagRect.X + 10, _capsuleDiagRect.Y + 28, _capsuleDiagRect.Width - 20, 42), midStrFormat);
                }
            }

            // 4. 右侧两张 100% 复刻稿设计图的原始诊断卡片
            int rightCardsX = 28 + leftCardWidth + 20;
            // The right column starts 20 px after the left card, at x 388, and stretches to 28 px
            // from the form's right edge. For a form 1200 px wide its width is 1200 − 28 − 388 =
            // 784.
            int rightCardsWidth = base.Width - 28 - rightCardsX;
            int cleanCardHeight = 164;

            // 顶部绿色安全垃圾卡
            _capsuleSafeCleanRect = new Rectangle(rightCardsX, heroY, rightCardsWidth, cleanCardHeight);
            // The clean card takes the top 164 px. The migrate card follows 18 px lower at y 256
            // and ends at y 420, 2 px above the left card's bottom.
            ZenithGlassCapsuleRenderer.DrawGlassCapsule(g, _capsuleSafeCleanRect, ZenithGlassCapsuleRenderer.Emerald, hovered: _hoveredCapsuleElement == "CARD_CLEAN");

            // After cleaning, all three labels switch and the plus column shows a word instead of
            // a number. The migrate card below has no such switch and always shows `relocateGB`.
            string safeCleanBtnLabel = _hasCleanedCapsule ? "已完成释放 ✓" : "立即粉碎释放";
            string safeCleanBadge = _hasCleanedCapsule ? "已保持最佳状态" : "零风险·绝无副作用";
            string safeCleanPlusTxt = _hasCleanedCapsule ? "已释放" : $"+{safeCleanGB:0.0}";

            // 卡片1：图标、标题、零风险胶囊
            DrawActionCapsuleContent(g, _capsuleSafeCleanRect, "🌿", "一键安全直接清理", safeCleanBadge, "自动汇聚系统临时垃圾、软件更新安装包、运行日志与无效缓存。", new[] {
                $"临时缓存 {tempCacheGB:0.0}G", $"冗余安装包 {installerGB:0.0}G", $"系统无用日志 {logsGB:0.0}G"
            }, safeCleanPlusTxt, safeCleanBtnLabel, ZenithGlassCapsuleRenderer.Emerald, out _btnCapsuleCleanRect, _hoveredCapsuleElement == "BTN_CLEAN");

            // 底部琥珀色软链微信搬家卡
            _capsuleSymlinkRect = new Rectangle(rightCardsX, heroY + cleanCardHeight + 18, rightCardsWidth, cleanCardHeight);
            ZenithGlassCapsuleRenderer.DrawGlassCapsule(g, _capsuleSymlinkRect, ZenithGlassCapsuleRenderer.Amber, hovered: _hoveredCapsuleElement == "CARD_MIGRATE");

            // Passing `out _btnCapsuleMigrateRect` writes the migrate button's area into the form
            // field during this call. The same happens for `_btnCapsuleCleanRect` above.
            DrawActionCapsuleContent(g, _capsuleSymlinkRect, "🚀", "一键无损软链搬家 (推荐)", "微信/软件正常运行·真正无损", "将臃肿的微信聊天记录、下载库、大型应用无缝挪至 D 盘，原地保留透明快捷指针。", new[] {
                $"微信/QQ {wechatGB:0.0}G", $"我的下载 {downloadsGB:0.0}G", $"常用大软件 {appsGB:0.0}G"
            }, $"+{relocateGB:0.0}", "一键安全搬家", ZenithGlassCapsuleRenderer.Amber, out _btnCapsuleMigrateRect, _hoveredCapsuleElement == "BTN_MIGRATE");
        }

        // ── 渲染玻璃卡片胶囊行内容 ──
        private void DrawActionCapsuleContent(Graphics g, Rectangle bounds, string emoji, string title, string badge, string description, string[] bulletChips, string plusGB, string btnText, Color themeColor, out Rectangle btnRect, bool isBtnHovered)
        {
            // Lays out an action card's content around its vertical middle. An icon circle sits on
            // the left, a text column starts 96 px in, and a size figure above a pill button sits
            // on the right. With the card at y 74 and 164 px tall, the middle is 156.
            int cardCenterY = bounds.Y + bounds.Height / 2;

            // 1. 高质感发光圆角胶囊图标背景
            Rectangle catIconBg = new Rectangle(bounds.X + 22, cardCenterY - 28, 56, 56);
            // The 56 px icon circle starts 22 px in and is vertically centered. It has a faint
            // fill and a brighter outline, both at alpha levels of the theme color.
            using (GraphicsPath iconPath = new GraphicsPath())
            {
                iconPath.AddEllipse(catIconBg);
                using (SolidBrush iconSolidBrush = new SolidBrush(Color.FromArgb(40, themeColor)))
                {
                    g.FillPath(iconSolidBrush, iconPath);
                    using (Pen iconPen = new Pen(Color.FromArgb(120, themeColor), 1.5f))
                    {
                        g.DrawPath(iconPen, iconPath);
                    }
                }
            }
            // The glyph is 24 px with a 16 px inset on each side, so it sits exactly in the middle
            // of the 56 px circle.
            DrawVecIcon(g, emoji, new Rectangle(catIconBg.X + 16, catIconBg.Y + 16, 24, 24), Color.White, 1.7f);

            int textLeftX = bounds.X + 96;
            int titleRowY = bounds.Y + 24;

            // 2. 加粗主标题 + 迷你胶囊标识
            using (Font lagerTitleFont = ZenithFontManager.Create(11.0f, FontStyle.Bold))
            using (SolidBrush titleBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextPrimary))
            {
                g.DrawString(title, lagerTitleFont, titleBrush, textLeftX, titleRowY);

                // The badge is placed 10 px after the measured title width, so longer titles push
                // it to the right. Its width stays fixed at 148 px whatever its text is.
                int titleWidth = (int)g.MeasureString(title, lagerTitleFont).Width;
                Rectangle miniTagCapsule = new Rectangle(textLeftX + titleWidth + 10, titleRowY + 1, 148, 18);
                ZenithGlassCapsuleRenderer.DrawCapsuleBadge(g, miniTagCapsule, badge, themeColor, 7.5f);
            }

            using (Font descFont = ZenithFontManager.Create(8.0f))
            using (SolidBrush descBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextSecondary))
            {
                g.DrawString(description, descFont, descBrush, textLeftX, titleRowY + 28);
            }

            // Chips are laid out in a single row. Each chip is a 6 px theme-colored dot with text
            // 10 px to its right. The x position advances by the measured text width plus 22,
            // which covers that 10 px offset and a 12 px gap.
            int currentChipX = textLeftX;
            int chipRowY = titleRowY + 54;
            foreach (string chip in bulletChips)
            {
                using (Font chipFont = ZenithFontManager.Create(7.5f))
                using (SolidBrush dotBrush = new SolidBrush(themeColor))
                using (SolidBrush chipTxtBrush = new SolidBrush(Color.FromArgb(210, 225, 245)))
                {
                    g.FillEllipse(dotBrush, currentChipX, chipRowY + 4, 6, 6);
                    g.DrawString(chip, chipFont, chipTxtBrush, currentChipX + 10, chipRowY);
                    int chipWidth = (int)g.MeasureString(chip, chipFont).Width;
                    currentChipX += chipWidth + 22;
                }
            }

            // 3. 右侧超大加粗 + 发光动作按钮与额度计(复刻设计稿)
            int btnTargetWidth = 142;
            int btnTargetHeight = 42;
            int btnTargetX = bounds.Right - 24 - btnTargetWidth;
            int btnTargetY = cardCenterY - 2;
            // The button rectangle is assigned to the out parameter before drawing. It is 142x42,
            // its right edge is 24 px inside the card, and its top is 2 px above the card middle,
            // so on a card at y 74 it spans y 154 to 196.
            btnRect = new Rectangle(btnTargetX, btnTargetY, btnTargetWidth, btnTargetHeight);

            // 右侧大额度 +N GB 与发光胶囊
            using (Font plusBigFont = ZenithFontManager.Create(16.5f, FontStyle.Bold))
            using (Font plusUnitFont = ZenithFontManager.Create(8.5f, FontStyle.Bold))
            using (SolidBrush plusBrush = new SolidBrush(themeColor))
            {
                string plusValStr = plusGB;
                int valWidth = (int)g.MeasureString(plusValStr, plusBigFont).Width;
                // The size value ends 48 px before the card's right edge, which is 24 px left of
                // the button's right edge. It is drawn 44 px above the card middle, which puts it
                // above the button.
                int plusTextX = bounds.Right - 24 - valWidth - 24;
                int plusTextY = cardCenterY - 44;
                g.DrawString(plusValStr, plusBigFont, plusBrush, plusTextX, plusTextY);
                // The "GB" unit starts 2 px before the measured end of the value, since
                // `MeasureString` adds trailing padding. It is 8 px lower so that the smaller font
                // roughly lines up with the larger digits.
                g.DrawString("GB", plusUnitFont, plusBrush, plusTextX + valWidth - 2, plusTextY + 8);
            }

            ZenithGlassCapsuleRenderer.DrawPillButton(g, btnRect, btnText, themeColor, hover: isBtnHovered, fontSize: 9.5f);
        }

        // ── 【档位一卡片阵列：专项整理 Bento Grid】 ──
        private void DrawCapsuleBentoGrid(Graphics g, double wechatGB, double appsGB, double downloadsGB, double aiGB)
        {
            // The section title at y 436 starts just below the hero cards, which end at y 422.
            int bentoTitleY = 436;
            int bentoTopSpacing = 24;

            // 标题栏
            using (Font secTitleFont = ZenithFontManager.Create(9.0f, FontStyle.Bold))
            using (SolidBrush secTitleBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextPrimary))
            {
                g.DrawString("专项整理", secTitleFont, secTitleBrush, 28, bentoTitleY);
            }
            using (Font secSubFont = ZenithFontManager.Create(7.5f))
            using (SolidBrush secSubBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextMuted))
            {
                g.DrawString("想单项处理哪个，就点哪个胶囊", secSubFont, secSubBrush, 172, bentoTitleY + 2);
            }

            // 完整树状表跳转文字
            _btnSwitchToDetailedTreeRect = new Rectangle(base.Width - 28 - 160, bentoTitleY, 160, 20);
            // The link box is 160 px wide and right-aligned to 28 px from the form edge. On hover
            // its text turns white and underlined.
            bool treeIsHovered = _hoveredCapsuleElement == "LINK_TREE";
            using (Font switchLinkFont = ZenithFontManager.Create(8.0f, treeIsHovered ? FontStyle.Underline : FontStyle.Regular))
            using (SolidBrush switchLinkBrush = new SolidBrush(treeIsHovered ? Color.White : ZenithGlassCapsuleRenderer.Sky))
            using (StringFormat rightAlignFmt = new StringFormat { Alignment = StringAlignment.Far })
            {
                g.DrawString("查看全盘详细树状表 →", switchLinkFont, switchLinkBrush, _btnSwitchToDetailedTreeRect, rightAlignFmt);
            }

            // 【对标全盘概览板块：收纳 4:3 Bento 网格】
            int bentoCardY = bentoTitleY + bentoTopSpacing + 6;
            // The cards start at y 466, which is the title row plus 24 plus 6.
            int bentoCardHeight = 226;
            int totalUsableWidth = base.Width - 56;
            int bentoGap = 16;
            // Four columns share the width left after the 28 px margins on both sides and three 16
            // px gaps. For a form 1200 px wide: (1144 − 48) / 4 = 274, giving card x positions 28,
            // 318, 608 and 898, and the last card ends at 1172. Any remainder from the integer
            // division is left as extra space on the right.
            int bentoCardWidth = (totalUsableWidth - bentoGap * 3) / 4;

            _bentoWechatRect = new Rectangle(28, bentoCardY, bentoCardWidth, bentoCardHeight);
            _bentoAppsRect = new Rectangle(28 + (bentoCardWidth + bentoGap) * 1, bentoCardY, bentoCardWidth, bentoCardHeight);
            _bentoDownloadsRect = new Rectangle(28 + (bentoCardWidth + bentoGap) * 2, bentoCardY, bentoCardWidth, bentoCardHeight);
            _bentoAiRect = new Rectangle(28 + (bentoCardWidth + bentoGap) * 3, bentoCardY, bentoCardWidth, bentoCardHeight);

            // Each card has its own hover key. The same flag drives both the card highlight and
            // its small button, so hovering anywhere on a card lights both.
            DrawBentoItemCard(g, _bentoWechatRect, "💬", "微信 / QQ 专清", "建议搬家", ZenithGlassCapsuleRenderer.Amber,
                "聊天视频、接收的大文档与缓存。搬家后聊天记录完全都在。",
                $"{wechatGB:0.0} GB", "去治理 →", _hoveredCapsuleElement == "BENTO_WECHAT");

            DrawBentoItemCard(g, _bentoAppsRect, "🎮", "已装软件与应用", "一键转移", ZenithGlassCapsuleRenderer.Amber,
                "装在 " + _currentSourceDrive + " 盘的常用软件与应用数据。搬家后快捷方式照常打开。",
                $"{appsGB:0.0} GB", "去转移 →", _hoveredCapsuleElement == "BENTO_APPS");

            DrawBentoItemCard(g, _bentoDownloadsRect, "📁", "下载与个人文档", "安全整理", ZenithGlassCapsuleRenderer.Sky,
                "长期堆积在“下载”和“桌面”里的超大视频、安装包及压缩镜像。",
                $"{downloadsGB:0.0} GB", "去排查 →", _hoveredCapsuleElement == "BENTO_DOWNLOADS");

            DrawBentoItemCard(g, _bentoAiRect, "⚡", "AI环境与大模型", "独立专区", ZenithGlassCapsuleRenderer.Violet,
                "Conda、Ollama、Docker 等开发缓存。智能识别无损搬家。",
                $"{aiGB:0.0} GB", "去收纳 →", _hoveredCapsuleElement == "BENTO_AI");
        }

        private void DrawBentoItemCard(Graphics g, Rectangle bounds, string emoji, string title, string badge, Color themeColor, string desc, string sizeText, string actionText, bool isHovered)
        {
            // Draws one grid card from top to bottom: an icon circle with a badge to its right,
            // the title, the wrapped description, and a bottom row with the size and a pill
            // button. Corners use a 20 px radius.
            ZenithGlassCapsuleRenderer.DrawGlassCapsule(g, bounds, themeColor, hovered: isHovered, radius: 20);

            int bgIconSize = 34;
            int iconCenterY = bounds.Y + 16;

            // The icon circle is 34 px at 16 px from the card's left and top. The 18 px glyph
            // inside is inset 8 px, which centers it.
            Rectangle wechatBentoIconBg = new Rectangle(bounds.X + 16, iconCenterY, bgIconSize, bgIconSize);
            using (GraphicsPath bentoIconPath = new GraphicsPath())
            {
                bentoIconPath.AddEllipse(wechatBentoIconBg);
                using (SolidBrush bentoIconBrush = new SolidBrush(Color.FromArgb(35, themeColor)))
                {
                    g.FillPath(bentoIconBrush, bentoIconPath);
                    using (Pen bentoIconPen = new Pen(Color.FromArgb(90, themeColor), 1.0f))
                    {
                        g.DrawPath(bentoIconPen, bentoIconPath);
                    }
                }
            }
            DrawVecIcon(g, emoji, new Rectangle(wechatBentoIconBg.X + 8, wechatBentoIconBg.Y + 8, 18, 18), Color.White, 1.6f);

            // The 56x18 badge is right-aligned 16 px from the card edge. Its vertical middle is 16
            // px below the circle's top, close to the circle's middle at 17.
            Rectangle miniBadgeRect = new Rectangle(bounds.Right - 72, iconCenterY + 7, 56, 18);
            ZenithGlassCapsuleRenderer.DrawCapsuleBadge(g, miniBadgeRect, badge, themeColor, 7f);

            // The title starts 44 px below the icon top, leaving 10 px under the 34 px circle.
            int titleRowYPos = iconCenterY + 44;
            using (Font bentoTitleFont = ZenithFontManager.Create(9.5f, FontStyle.Bold))
            using (SolidBrush bentoTitleBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextPrimary))
            {
                g.DrawString(title, bentoTitleFont, bentoTitleBrush, bounds.X + 16, titleRowYPos);
            }

            using (Font bentoDescFont = ZenithFontManager.Create(7.5f))
            using (SolidBrush bentoDescBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextSecondary))
            {
                // Drawing into a rectangle makes the description wrap within the card width minus
                // 32 and clips it at 56 px tall, which is about three to four lines at this size.
                Rectangle descRect = new Rectangle(bounds.X + 16, titleRowYPos + 22, bounds.Width - 32, 56);
                g.DrawString(desc, bentoDescFont, bentoDescBrush, descRect);
            }

            // The bottom row starts 38 px above the card's bottom edge. The 60x24 button there is
            // right-aligned 16 px from the edge, level with the size figure.
            int bottomRowY = bounds.Bottom - 38;
            using (Font bentoSizeFont = ZenithFontManager.Create(9.5f, FontStyle.Bold))
            using (SolidBrush bentoSizeBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextPrimary))
            {
                g.DrawString(sizeText, bentoSizeFont, bentoSizeBrush, bounds.X + 16, bottomRowY + 2);
            }

            Rectangle bentoActionBtn = new Rectangle(bounds.Right - 76, bottomRowY, 60, 24);
            ZenithGlassCapsuleRenderer.DrawPillButton(g, bentoActionBtn, actionText, themeColor, hover: isHovered, fontSize: 7.5f);
        }

        // ── 【底部说明胶囊：安全底牌保证】 ──
        private void DrawCapsuleFooter(Graphics g)
        {
            // The footer line sits 34 px above the form's bottom edge. The shield is drawn 1 px
            // lower than the text.
            int footerY = base.Height - 34;
            int lockX = 28;
            int lockY = footerY + 1;

            // 发光小盾/锁
            using (GraphicsPath shieldPath = new GraphicsPath())
            {
                // `GraphicsPath` joins consecutive `AddLine` segments. The right side from the top
                // corner down to y+7 and the left diagonal from the bottom point are therefore
                // added implicitly, and `CloseFigure` completes the outline into an 11x13 shield.
                shieldPath.AddLine(lockX, lockY, lockX + 11, lockY);
                shieldPath.AddLine(lockX + 11, lockY + 7, lockX + 5.5f, lockY + 13);
                shieldPath.AddLine(lockX, lockY + 7, lockX, lockY);
                shieldPath.CloseFigure();

                using (SolidBrush shieldBrush = new SolidBrush(Color.FromArgb(50, ZenithGlassCapsuleRenderer.Emerald)))
                {
                    g.FillPath(shieldBrush, shieldPath);
                    using (Pen shieldPen = new Pen(ZenithGlassCapsuleRenderer.Emerald, 1.2f))
                    {
                        g.DrawPath(shieldPen, shieldPath);
                    }
                }
            }

            using (Font footFont = ZenithFontManager.Create(7.5f))
            using (SolidBrush footBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextMuted))
            {
                // The text starts 18 px after the shield's left edge, which leaves 7 px past its
                // 11 px width.
                g.DrawString("底层安全保障: 所有搬迁均采用 Windows 官方 NTFS 符号链接; 所有清理均配备 5 秒后悔药防误删撤销锁。", footFont, footBrush, lockX + 18, footerY);
            }
        }

        // ── 【顶部极致毛玻璃通知 Toast】 ──
        private void DrawCapsuleToast(Graphics g)
        {
            // The toast is 480x42, centered horizontally, and sits 14 px below the header.
            int toastW = 480;
            int toastH = 42;
            int toastX = (base.Width - toastW) / 2;
            int toastY = HEADER_HEIGHT + 14;

            Rectangle toastRect = new Rectangle(toastX, toastY, toastW, toastH);
            // Passing `hovered: true` always draws the toast in its highlighted style. A 21 px
            // radius is half of the 42 px height, which makes both ends fully round.
            ZenithGlassCapsuleRenderer.DrawGlassCapsule(g, toastRect, ZenithGlassCapsuleRenderer.Emerald, hovered: true, radius: 21);

            using (Font toastFont = ZenithFontManager.Create(8.5f, FontStyle.Bold))
            using (SolidBrush toastTextBrush = new SolidBrush(Color.White))
            using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // A null message is drawn as an empty string, so an empty capsule still appears.
                g.DrawString(_toastMessage ?? "", toastFont, toastTextBrush, toastRect, fmt);
            }
        }
    }
}
