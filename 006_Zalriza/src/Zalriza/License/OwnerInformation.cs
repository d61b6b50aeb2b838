/*
 * Serializable owner record that copies six fields to and from UserInfo. FromUserInfo overwrites
 * this instance in place and returns it, and FromUserInfoS wraps that on a new instance.
 * ToUserInfo builds a new UserInfo without a SerialID, so a round trip through it loses the
 * serial.
 */
using System;

namespace Zalriza.License
{
	[Serializable]
	public class OwnerInformation
	{
		public string UserId { get; set; }

		public string UserName { get; set; }

		public string Company { get; set; }

		public string Position { get; set; }

		public string Direction { get; set; }

		public string ExtraInfo { get; set; }

		public OwnerInformation FromUserInfo(UserInfo userInfo)
		{
			UserId = userInfo.UserID;
			UserName = userInfo.UserName;
			Company = userInfo.Company;
			Position = userInfo.Position;
			Direction = userInfo.Direction;
			ExtraInfo = userInfo.ExtraInfo;
			return this;
		}

		public static OwnerInformation FromUserInfoS(UserInfo userInfo)
		{
			return new OwnerInformation().FromUserInfo(userInfo);
		}

		public UserInfo ToUserInfo()
		{
			return new UserInfo
			{
				UserID = UserId,
				UserName = UserName,
				Company = Company,
				Position = Position,
				Direction = Direction,
				ExtraInfo = ExtraInfo
			};
		}
	}
}
