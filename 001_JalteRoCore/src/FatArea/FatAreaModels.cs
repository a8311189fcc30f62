using System.Collections.Generic;
using JalteRo.Core.Export;

namespace JalteRo.Core.FatArea
{
    /// <summary>분기함 영역 생성 파라미터(도면 m 단위).</summary>
    public sealed class FatAreaOptions
    {
        /// <summary>화살표 끝-FAT 연결 허용 거리.</summary>
        public double ArrowTolerance { get; set; } = 1.0;

        /// <summary>화살표 선 끊김 자동 복원 최대 거리.</summary>
        public double GapClose { get; set; } = 1.0;

        /// <summary>가까운 FAT-ND 연결 최대 거리. 초기값은 화살표 기준 기본 영역 거리보다 약간 큰 40m.</summary>
        public double Reach { get; set; } = 40.0;

        /// <summary>가까운 연결선 임시 연장 거리. 최종 영역 경계보다 약간 넉넉하게 확인한다.</summary>
        public double Bridge { get; set; } = 4.0;

        /// <summary>Bridge 대신 선 방향을 따라 선택할 수 있는 최대 연장 거리.</summary>
        public double MaxBridge { get; set; } = 12.0;

        /// <summary>
        /// Strip length and width are in drawing metres, like every distance in these options.
        /// </summary>
        public double StripLength { get; set; } = 60.0;
        public double StripWidth { get; set; } = 3.0;

        /// <summary>
        /// Inset, FallbackBox and Simplify are also in drawing metres.
        /// </summary>
        public double Inset { get; set; } = 0.5;
        public double FallbackBox { get; set; } = 6.0;
        public double Simplify { get; set; } = 0.3;

        /// <summary>화살표에 걸리지 않은 가까운 노드 중 도면 모서리/변에 가까운 것만 도로의 반대쪽 면에 추가한다.</summary>
        public bool AddHomepassWithoutArrow { get; set; } = true;

        /// <summary>1개 영역에 추가/생성할 노드 최대 개수. 슬래시로 묶인 ND도 노드 1개로 계산한다.</summary>
        public int MaxHomepassPerFat { get; set; } = 16;

        /// <summary>화살표 기준 영역 주변에 추가로 가까운 ND를 붙일 최대 후보 거리.</summary>
        public double MaxAddDistance { get; set; } = 150.0;
    }

    /// <summary>
    /// Location is nullable, so a warning may carry no position on the plan and consumers must
    /// handle null.
    /// </summary>
    public sealed record FatAreaWarning(string Message, XY? Location);

    /// <summary>
    /// Ring holds the area outline as drawing points, and Homepasses the nodes placed in that area.
    /// </summary>
    public sealed record FatAreaResult(FatBlock Fat, List<XY> Ring, List<PointText> Homepasses);

    /// <summary>
    /// The collections have getters only, so the instance is filled in place and never replaced
    /// wholesale.
    /// </summary>
    public sealed class FatAreaOutput
    {
        public List<FatAreaResult> Areas { get; } = new List<FatAreaResult>();
        public List<FatAreaWarning> Warnings { get; } = new List<FatAreaWarning>();

        /// <summary>FAT → 묶인 ND 목록. 화살표에 걸렸거나, 임시 연결/sandwich 로직으로 추가된 ND만 넣는다.</summary>
        public Dictionary<FatBlock, List<PointText>> Links { get; } = new Dictionary<FatBlock, List<PointText>>();

        /// <summary>추가된 ND와 그 ND가 붙은 FAT.</summary>
        public List<(PointText Text, FatBlock Fat)> Added { get; } = new List<(PointText Text, FatBlock Fat)>();
    }
}
