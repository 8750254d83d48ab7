/*
 * Style choice that the rounded buttons read from their Variant property.
 */
namespace PowerLogViewer.UI.Controls;

/// <summary>
/// 按钮风格：主按钮、次按钮、幽灵按钮。
/// </summary>
internal enum ButtonVariant
{
    Primary,   // 主操作（蓝底白字，带阴影）
    Secondary, // 次操作（白底灰边，带阴影）
    Ghost      // 次要（无底，灰字）
}
