/*
 * Builds signed JWT access tokens that carry a user's id, name, email and permission claims, and
 * random refresh tokens, both expiring seven days after creation. The HMAC-SHA512 signing key
 * comes from the UTF-8 bytes of the TokenKey setting through Key, which is static so it can be
 * called without a TokenService instance.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace Application.Services
{
    public class TokenService(IConfiguration config)
    {
        public const string PermissionClaim = "permission";
        public static SymmetricSecurityKey Key(IConfiguration config) => new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["TokenKey"]));

        public string CreateTokenWithPermissions(AppUser user, List<string> permissions)
        {
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Name, user.UserName),
                new Claim(ClaimTypes.Email, user.Email)
            };
            // Each permission becomes its own "permission" claim; an empty list adds none, and
            // duplicates are kept.
            foreach (var permission in permissions) claims.Add(new Claim(PermissionClaim, permission));

            var token = new JwtSecurityToken(
                claims: claims,
                expires: DateTime.UtcNow.AddDays(7),
                signingCredentials: new SigningCredentials(Key(config), SecurityAlgorithms.HmacSha512Signature));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public RefreshToken GenerateRefreshToken()
        {
            return new RefreshToken
            {
                Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                Expires = DateTime.UtcNow.AddDays(7)
            };
        }
    }
}
